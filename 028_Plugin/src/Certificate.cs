using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using Json;
using Lib;

namespace Plugin
{
  /// <summary>
  /// Сертификат
  /// Предоставляет методы для работы с сертификатом
  /// </summary>
  /// <remarks>Библиотека torvovia-crypto-c.dll должна находиться в папке с программой</remarks>
  public class Certificate : ISBISObject, IDisposable
  {
    private IntPtr mCert = IntPtr.Zero; // Внутренний указатель на структуру
    private bool m_disposed;        // Удалён ли ранее?

    /// <summary>
    /// Конструктор. Создаем структуру в сервисе (DLL) инициализируем её, и сохраняем указатель на эту структуру.
    /// </summary>
    public Certificate()
    {
      // Buffer of one pointer's size into which the native init call writes the handle of the new
      // structure.
      IntPtr p = Marshal.AllocHGlobal(Aids.PtrSize);
      Logger.LogEvent("Certificate::Certificate/Certificate_Init");
      Certificate_Init(p);
      Logger.LogEvent("Certificate::Certificate/Marshal::ReadIntPtr");
      // The handle read here is owned by this object until Dispose passes it to Certificate_Free;
      // the scratch buffer is only needed until this read, so it is freed right after.
      mCert = Marshal.ReadIntPtr(p);
      Marshal.FreeHGlobal(p);
    }

    /// <summary>
    /// Освобождает выделенные для сертификата  ресурсы.
    /// </summary>
    public void Dispose()
    {
      Logger.LogEvent("Certificate::Dispose/Dispose(true)");
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Деструктор
    /// </summary>
    ~Certificate()
    {
      Logger.LogEvent("Certificate::~Certificate/Dispose(false)");
      Dispose(disposing: false);
    }

    /// <summary>
    /// Освобождает выделенные для сертификата  ресурсы.
    /// </summary>
    /// <param name="disposing">Флаг явного/неявного вызова метода</param>
    private void Dispose(bool disposing)
    {
      // The flag check makes repeated Dispose calls return early, so Certificate_Free is never
      // called twice on the same handle.
      Logger.LogEvent("Certificate::Close/Certificate_Free");
      if (m_disposed)
        return;

      // Only the explicit Dispose path frees the native structure and sets the flag; the finalizer
      // path returns here without touching mCert.
      if (disposing)
      {
        Certificate_Free(mCert);
        m_disposed = true;
      }
    }

    /// <summary>
    /// Парсит информацию о сертификате и возвращает ее в виде json объекта.
    /// </summary>
    /// <returns>Json - объект с информацией о сертификате</returns>
    public JsonObject Parse()
    {
      // Collects every certificate field into one JSON object, keyed by the certificate ID, so
      // repeated parses of the same certificate skip all the native calls.
      Logger.LogEvent("Certificate::Parse");
      JsonObject result = new JsonObject();

      // The ID is read first because it is the cache key; a hit replaces result through the ref
      // argument and returns before any other field is queried.
      string id = ID();
      Logger.LogEvent("Certificate::Parse/CertificateCache::Find");
      if (Aids.certificateCache.Find(id, ref result))
        return result;

      // Each accessor below makes its own native call, so a miss costs one call per field; a
      // failed string field is added as whatever the accessor returns.
      result.Add("Subject", Subject());
      // Store returns an empty string when the native call fails, so "Data" can be empty for an
      // otherwise parsed certificate.
      result.Add("Data", Store());
      result.Add("Issuer", Issuer());
      result.Add("CommonName", CommonName());
      result.Add("SurName", SurName());
      result.Add("GivenName", GivenName());
      result.Add("FIO", FIO());
      result.Add("Title", Title());
      result.Add("OrganizationName", OrganizationName());
      result.Add("OrganizationalUnitName", OrganizationalUnitName());
      result.Add("INN", INN());
      result.Add("RDNValueINN", RDNValueINN());
      result.Add("OGRN", OGRN());
      result.Add("OGRNIP", OGRNIP());
      result.Add("SNILS", SNILS());
      result.Add("FSSRegNum", FSSRegNum());
      result.Add("FSSSubdivCode", FSSSubdivCode());
      result.Add("UnstructuredName", UnstructuredName());
      result.Add("CountryName", CountryName());
      result.Add("StateOrProvinceName", StateOrProvinceName());
      result.Add("LocalityName", LocalityName());
      result.Add("StreetAddress", StreetAddress());
      result.Add("EDRPOU", EDRPOU());
      result.Add("IntendedKeyUsage", IntendedKeyUsage());
      result.Add("EMail", EMail());
      result.Add("IssueDateTime", IssueDateTime());
      result.Add("ExpirationDateTime", ExpirationDateTime());
      result.Add("SignQualification", SignQualification());
      result.Add("SubjectSignTool", SubjectSignTool());
      // The already computed ID is reused rather than read again from the library.
      result.Add("ID", id);
      result.Add("SerialNumber", SerialNumber());
      result.Add("SubjectKeyID", SubjectKeyID());
      result.Add("AuthorityKeyID", AuthorityKeyID());
      result.Add("PublicKeyValue", PublicKeyValue());
      // The three flags are read independently; a false value may mean either the property is
      // absent or the native call reported failure, since getBool does not tell them apart.
      result.Add("IsQualified", IsQualified());
      result.Add("IssuedByTensor", IssuedByTensor());
      result.Add("IsSignatureOnly", IsSignatureOnly());

      // GetEnhancedKeyUsage returns an empty array on failure, so "EnhancedKeyUsage" is then an
      // empty JSON array rather than missing.
      JsonArray eku = new JsonArray();
      foreach (string s in GetEnhancedKeyUsage())
        eku.Add(s);
      result.Add("EnhancedKeyUsage", eku);

      // As with key usages, a failed call yields an empty "Policies" array.
      JsonArray polices = new JsonArray();
      foreach (string s in GetPolicies())
        polices.Add(s);
      result.Add("Policies", polices);

      Logger.LogEvent("Certificate::Parse/CertificateCache::Add");
      // A copy goes into the cache and the original goes to the caller, so changes the caller
      // makes to the returned object do not alter the cached entry.
      Aids.certificateCache.Add(id, Aids.copyJsonObject(result));

      Logger.LogEvent("Certificate::Parse/finish");
      return result;
    }

    /// <summary>
    /// Возвращаем указатель на  структуру 
    /// </summary>
    /// <returns>Указатель на внутреннюю структуру сертификата</returns>
    public IntPtr getCertificate() { return mCert; }

    /// <summary>
    /// Инициализируем структуру данными из base64 представления
    /// </summary>
    /// <param name="cert_data">Сертификат в формате base64</param>
    public void Load(string cert_data)
    {
      Logger.LogEvent("Certificate::Load");
      // Invalid Base64 or null input makes this conversion throw before the native library is
      // reached.
      byte[] un = Convert.FromBase64String(cert_data);
      Logger.LogEvent("Certificate::Load/Certificate_Load");
      // The array is marshalled as a bare pointer, so its length has to be passed separately; the
      // native call reports success through its return value, turned into bool by getBool.
      if (!Aids.getBool(Certificate_Load(mCert, un, un.Length)))
        Aids.ThrowLastError("Не удалось загрузить сертификат из двоичных данных");
    }

    /// <summary>
    /// Инициализируем структуру данными из файла
    /// </summary>
    /// <param name="cert_file">Полный путь к файлу с сертификатом</param>
    public void LoadFromFile(string cert_file)
    {
      Logger.LogEvent("Certificate::LoadFromFile");
      // Starts empty and is filled by ReadDataFromFile through the ref argument.
      byte[] data = new byte[0];
      Logger.LogEvent("Certificate::LoadFromFile/Aids::ReadDataFromFile");
      // A read failure raises an error that names the path, before the native loader sees any
      // data.
      if (!Aids.ReadDataFromFile(cert_file, ref data))
        Aids.ThrowError("Не удалось прочитать файл сертификата по пути: " + cert_file);
      Logger.LogEvent("Certificate::LoadFromFile/Certificate_Load");
      // Same native loader as Load, fed with the raw file bytes instead of decoded Base64 text.
      if (!Aids.getBool(Certificate_Load(mCert, data, data.Length)))
        Aids.ThrowLastError("Не удалось загрузить файл сертификата по пути: " + cert_file + ".");
    }
    
    /// <summary>
    /// Проверяем загруженный сертификат
    /// </summary>
    /// <returns> true - сертификат загружен в обьект и доступен для использования 
    /// false   - сертификат не загружен </returns>
    public bool IsLoaded()
    {
      Logger.LogEvent("Certificate::IsLoaded/Certificate_IsLoaded");
      // Lets callers such as Save check for loaded data before asking for fields.
      return Aids.getBool(Certificate_IsLoaded(mCert));
    }
    
    /// <summary>
    /// Возвращает данные загруженного сертификата в формате - base64
    /// </summary>
    /// <returns> - если true сертификат в строке 
    /// иначе пустая строка</returns>
    public string Store()
    {
      Logger.LogEvent("Certificate::Store");
      // Out parameter that receives the address of a buffer allocated by the native library.
      IntPtr pBuf = Marshal.AllocHGlobal(Aids.PtrSize);
      // Out parameter that receives the byte count of that buffer as a 32-bit integer.
      IntPtr pBSize = Marshal.AllocHGlobal(Aids.PtrSizeInt);
      Logger.LogEvent("Certificate::Store/Certificate_Store");
      // On failure both out parameters are released and an empty string is returned; Save relies
      // on this empty string to detect that nothing can be written.
      if (!Aids.getBool(Certificate_Store(mCert, pBuf, pBSize)))
      {
        Marshal.FreeHGlobal(pBSize);
        Marshal.FreeHGlobal(pBuf);
        return "";
      }
      // The size is read before the data pointer because the managed copy below needs the exact
      // length.
      int size = Marshal.ReadInt32(pBSize);
      IntPtr p = Marshal.ReadIntPtr(pBuf);
      byte[] s = new byte[size];
      Logger.LogEvent("Certificate::Store/Marshal::Copy");
      // Copies exactly size bytes; the native buffer is not null terminated text and must not be
      // read as a string.
      Marshal.Copy(p, s, 0, size);

      // The native buffer belongs to the library and is released with its own free routine only
      // after the managed copy is complete.
      Aids.C_FreeArray(p);
      Marshal.FreeHGlobal(pBSize);
      Marshal.FreeHGlobal(pBuf);
      // The raw bytes are returned as Base64, the same form Load accepts, so Store output can be
      // passed back to Load.
      return Convert.ToBase64String(s);
    }

    /// <summary>
    /// Возвращает дату-время начала действия сертификата
    /// </summary>
    /// <returns>Дату в строковом выражении</returns>
    public string IssueDateTime()
    {
      Logger.LogEvent("Certificate::IssueDateTime/Certificate_IssueDateTime");
      // The returned pointer is a UTF-16 string allocated by the library; it is copied into a
      // managed string and then released with C_FreePtr, and every string accessor below follows
      // this order.
      IntPtr p = Certificate_IssueDateTime(mCert);
      // Marshal.PtrToStringUni returns null when the pointer is zero, so a field the library
      // cannot provide may reach the caller as null.
      string s = Marshal.PtrToStringUni(p);
      // Freeing must come after the copy, since the managed string is built from the native
      // memory.
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает дату-время окончания действия сертификата
    /// </summary>
    /// <returns>Дату в строковом выражении</returns>
    public string ExpirationDateTime()
    {
      Logger.LogEvent("Certificate::IssueDateTime/Certificate_ExpirationDateTime");
      IntPtr p = Certificate_ExpirationDateTime(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает издателя сертификата
    /// </summary>
    /// <returns>Имя в строковом выражении</returns>
    public string Issuer()
    {
      Logger.LogEvent("Certificate::Issuer/Certificate_Issuer");
      IntPtr p = Certificate_Issuer(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает имя субьекта сертификата
    /// </summary>
    /// <returns>Имя в строковом выражении</returns>
    public string Subject()
    {
      Logger.LogEvent("Certificate::Subject/Certificate_Subject");
      IntPtr p = Certificate_Subject(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает краткое имя субьекта сертификата
    /// </summary>
    /// <returns>Краткое имя в строковом выражении</returns>
    public string CommonName()
    {
      Logger.LogEvent("Certificate::CommonName/Certificate_CommonName");
      IntPtr p = Certificate_CommonName(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает фамилию субьекта сертификата
    /// </summary>
    /// <returns>Фамилию в строковом выражении</returns>
    public string SurName()
    {
      Logger.LogEvent("Certificate::SurName/Certificate_SurName");
      IntPtr p = Certificate_SurName(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает имя и отчество субьекта сертификата
    /// </summary>
    /// <returns>Полное имя и отчество в строковом выражении</returns>
    public string GivenName()
    {
      Logger.LogEvent("Certificate::GivenName/Certificate_GivenName");
      IntPtr p = Certificate_GivenName(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает полное имя субьекта сертификата
    /// </summary>
    /// <returns>Полное имя в строковом выражении</returns>
    public string FIO()
    {
      Logger.LogEvent("Certificate::FIO/Certificate_FIO");
      IntPtr p = Certificate_FIO(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает должность субьекта сертификата
    /// </summary>
    /// <returns>Должность в строковом выражении</returns>
    public string Title()
    {
      Logger.LogEvent("Certificate::Title/Certificate_Title");
      IntPtr p = Certificate_Title(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает имя организации владельца сертификата
    /// </summary>
    /// <returns>Имя в строковом выражении</returns>
    public string OrganizationName()
    {
      Logger.LogEvent("Certificate::OrganizationName/Certificate_OrganizationName");
      IntPtr p = Certificate_OrganizationName(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает имя оргинизационного подразделения сертификата
    /// </summary>
    /// <returns>Имя в строковом выражении</returns>
    public string OrganizationalUnitName()
    {
      Logger.LogEvent("Certificate::OrganizationalUnitName/Certificate_OrganizationalUnitName");
      IntPtr p = Certificate_OrganizationalUnitName(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает ИНН владельца 
    /// </summary>
    /// <returns>ИНН в строковом выражении</returns>
    public string INN()
    {
      Logger.LogEvent("Certificate::INN/Certificate_INN");
      IntPtr p = Certificate_INN(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает ИНН владельца из поля C с расширенными данными 
    /// </summary>
    /// <returns>ИНН в строковом выражении</returns>
    public string RDNValueINN()
    {
      Logger.LogEvent("Certificate::RDNValueINN/Certificate_RDNValueINN");
      // Separate native entry point from INN, so the two values can differ for the same
      // certificate.
      IntPtr p = Certificate_RDNValueINN(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает ОГРН владельца 
    /// </summary>
    /// <returns>ОГРН в строковом выражении</returns>
    public string OGRN()
    {
      Logger.LogEvent("Certificate::OGRN/Certificate_OGRN");
      IntPtr p = Certificate_OGRN(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает ОГРНИП владельца 
    /// </summary>
    /// <returns>ОГРНИП в строковом выражении</returns>
    public string OGRNIP()
    {
      Logger.LogEvent("Certificate::OGRNIP/Certificate_OGRNIP");
      IntPtr p = Certificate_OGRNIP(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает СНИЛС владельца 
    /// </summary>
    /// <returns>СНИЛС в строковом выражении</returns>
    public string SNILS()
    {
      Logger.LogEvent("Certificate::SNILS/Certificate_SNILS");
      IntPtr p = Certificate_SNILS(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает регистрационный номер ФСС владельца 
    /// </summary>
    /// <returns>Рег. номер в строковом выражении</returns>
    public string FSSRegNum()
    {
      Logger.LogEvent("Certificate::FSSRegNum/Certificate_FSSRegNum");
      IntPtr p = Certificate_FSSRegNum(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает код подразделения ФСС владельца 
    /// </summary>
    /// <returns>Код подразделения в строковом выражении</returns>
    public string FSSSubdivCode()
    {
      Logger.LogEvent("Certificate::FSSSubdivCode/Certificate_FSSSubdivCode");
      IntPtr p = Certificate_FSSSubdivCode(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает имя в неструктурированном формате
    /// </summary>
    /// <returns>Имя в строковом выражении</returns>
    public string UnstructuredName()
    {
      Logger.LogEvent("Certificate::UnstructuredName/Certificate_UnstructuredName");
      IntPtr p = Certificate_UnstructuredName(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает страну по стандарту X.520
    /// </summary>
    /// <returns>Страна в строковом выражении</returns>
    public string CountryName()
    {
      Logger.LogEvent("Certificate::CountryName/Certificate_CountryName");
      IntPtr p = Certificate_CountryName(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает область владельца по стандарту X.520
    /// </summary>
    /// <returns>Область в строковом выражении</returns>
    public string StateOrProvinceName()
    {
      Logger.LogEvent("Certificate::StateOrProvinceName/Certificate_StateOrProvinceName");
      IntPtr p = Certificate_StateOrProvinceName(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает город владельца
    /// </summary>
    /// <returns>Город в строковом выражении</returns>
    public string LocalityName()
    {
      Logger.LogEvent("Certificate::LocalityName/Certificate_LocalityName");
      IntPtr p = Certificate_LocalityName(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает юридический адрес владельца
    /// </summary>
    /// <returns>Юридический адрес в строковом выражении</returns>
    public string StreetAddress()
    {
      Logger.LogEvent("Certificate::StreetAddress/Certificate_StreetAddress");
      IntPtr p = Certificate_StreetAddress(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает код ЕДРПОУ владельца 
    /// </summary>
    /// <returns>ЕДРПОУ в строковом выражении</returns>
    public string EDRPOU()
    {
      Logger.LogEvent("Certificate::EDRPOU/Certificate_EDRPOU");
      IntPtr p = Certificate_EDRPOU(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает битовую маску, описывающую назначения ключа для шифрования, подписи документов и тд.
    /// </summary>
    /// <returns>Маска в числовом выражении</returns>
    public int IntendedKeyUsage()
    {
      Logger.LogEvent("Certificate::IntendedKeyUsage");
      // Space for one 32-bit integer that the native call fills with the key usage mask.
      IntPtr ptr = Marshal.AllocHGlobal(Aids.PtrSizeInt);
      Logger.LogEvent("Certificate::IntendedKeyUsage/Certificate_GetIntendedKeyUsage");
      // On failure the method returns 0, which callers cannot tell apart from a certificate with
      // no key usage bits set.
      if (!Aids.getBool(Certificate_GetIntendedKeyUsage(mCert, ptr)))
      {
        Marshal.FreeHGlobal(ptr);
        return 0;
      }
      // The mask is read as a plain 32-bit integer; its bits are passed through unchanged.
      int result = Marshal.ReadInt32(ptr);
      Marshal.FreeHGlobal(ptr);
      return result;
    }

    /// <summary>
    /// Возвращает адрес электронной почты владельца
    /// </summary>
    /// <returns>Адрес электронной почты в строковом выражении</returns>
    public string EMail()
    {
      Logger.LogEvent("Certificate::EMail/Certificate_EMail");
      IntPtr p = Certificate_EMail(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает массив строк с расширенным назначениями сертификата
    /// </summary>
    /// <returns>Назначения сертификата в виде массива строк</returns>
    public string[] GetEnhancedKeyUsage()
    {
      Logger.LogEvent("Certificate::GetEnhancedKeyUsage");
      string[] result = new string[0];
      // Out parameter that receives the address of a native array of string pointers.
      IntPtr pBuf = Marshal.AllocHGlobal(Aids.PtrSize);
      // Out parameter that receives the number of strings in that array.
      IntPtr pSize = Marshal.AllocHGlobal(Aids.PtrSizeInt);
      Logger.LogEvent("Certificate::GetEnhancedKeyUsage/Certificate_GetEnhancedKeyUsage");
      // On failure the empty array created above is returned, so callers never get null from this
      // method.
      if (!Aids.getBool(Certificate_GetEnhancedKeyUsage(mCert, pBuf, pSize)))
      {
        Marshal.FreeHGlobal(pSize);
        Marshal.FreeHGlobal(pBuf);
        return result;
      }

      // The count is read first because it sizes both the managed result and the walk over the
      // native array.
      int size = Marshal.ReadInt32(pSize);
      result = new string[size];
      IntPtr pArr = Marshal.ReadIntPtr(pBuf);
      for (int i = 0; i < size; i++)
      {
        // Elements are pointer sized, so element i sits at offset i times PtrSize; with 8-byte
        // pointers the third string is at offset 16.
        IntPtr pStr = Marshal.ReadIntPtr(pArr, i * Aids.PtrSize);
        result[i] = Marshal.PtrToStringUni(pStr);
      }
      // The count is passed back so the library can free each string as well as the array itself;
      // this happens only after every string has been copied.
      Aids.C_FreeArrayArray(pArr, size);
      Marshal.FreeHGlobal(pSize);
      Marshal.FreeHGlobal(pBuf);
      return result;
    }

    /// <summary>
    /// Возвращает массив строк с политиками сертификата
    /// </summary>
    /// <returns>Политики сертификата в виде массива строк</returns>
    public string[] GetPolicies()
    {
      Logger.LogEvent("Certificate::GetPolicies");
      string[] result = new string[0];
      // Same out parameter layout as GetEnhancedKeyUsage: an array address and a string count.
      IntPtr pBuf = Marshal.AllocHGlobal(Aids.PtrSize);
      IntPtr pSize = Marshal.AllocHGlobal(Aids.PtrSizeInt);
      Logger.LogEvent("Certificate::GetPolicies/Certificate_GetPolicies");
      // A failed call returns an empty array rather than null.
      if (!Aids.getBool(Certificate_GetPolicies(mCert, pBuf, pSize)))
      {
        Marshal.FreeHGlobal(pSize);
        Marshal.FreeHGlobal(pBuf);
        return result;
      }
      int size = Marshal.ReadInt32(pSize);
      result = new string[size];
      IntPtr pArr = Marshal.ReadIntPtr(pBuf);
      for (int i = 0; i < size; i++)
      {
        // Pointer-sized stride through the native array, as in GetEnhancedKeyUsage.
        IntPtr pStr = Marshal.ReadIntPtr(pArr, i * Aids.PtrSize);
        result[i] = Marshal.PtrToStringUni(pStr);
      }
      // Frees all strings and the array after copying, using the same count that sized the result.
      Aids.C_FreeArrayArray(pArr, size);
      Marshal.FreeHGlobal(pSize);
      Marshal.FreeHGlobal(pBuf);
      return result;
    }

    /// <summary>
    /// Возвращает уровень квалификации электронной подписи
    /// </summary>
    /// <returns>Всегда пустая строка</returns>
    public string SignQualification()
    {
      // Never calls the library; Parse therefore always stores an empty string for
      // "SignQualification".
      string result = "";
      return result;
    }

    /// <summary>
    /// Возвращает информацию о самом средстве создания подписи субъекта
    /// </summary>
    /// <returns>Информация о средстве создания электронной подписи</returns>
    public string SubjectSignTool()
    {
      Logger.LogEvent("Certificate::SubjectSignTool/Certificate_SubjectSignTool");
      IntPtr p = Certificate_SubjectSignTool(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает идентификатор сертификата
    /// </summary>
    /// <returns>Идентификатор сертификата в строковом выражении</returns>
    public string ID()
    {
      Logger.LogEvent("Certificate::ID/Certificate_ID");
      // This value is the cache key in Parse and the first part of the file name in Save.
      IntPtr p = Certificate_ID(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает серийный номер сертификата
    /// </summary>
    /// <returns>Серийный номер в строковом выражении</returns>
    public string SerialNumber()
    {
      Logger.LogEvent("Certificate::SerialNumber/Certificate_SerialNumber");
      IntPtr p = Certificate_SerialNumber(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает идентификатор ключа субъекта
    /// </summary>
    /// <returns>Идентификатор ключа субъекта в строковом выражении</returns>
    public string SubjectKeyID()
    {
      Logger.LogEvent("Certificate::SubjectKeyID/Certificate_SubjectKeyID");
      IntPtr p = Certificate_SubjectKeyID(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Возвращает идентификатор ключа УЦ
    /// </summary>
    /// <returns>Идентификатор ключа УЦ в строковом выражении</returns>
    public string AuthorityKeyID()
    {
      Logger.LogEvent("Certificate::AuthorityKeyID/Certificate_AuthorityKeyID");
      IntPtr p = Certificate_AuthorityKeyID(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }


    /// <summary>
    /// Возвращает открытый ключ сертификата
    /// </summary>
    /// <returns>Открытый ключ сертификата в строковом выражении</returns>
    public string PublicKeyValue()
    {
      Logger.LogEvent("Certificate::PublicKeyValue/Certificate_PublicKeyValue");
      IntPtr p = Certificate_PublicKeyValue(mCert);
      string s = Marshal.PtrToStringUni(p);
      Aids.C_FreePtr(p);
      return s;
    }

    /// <summary>
    /// Сохраняет сертификат в файл. Имя файла составляется из идентификатора и краткого имени субъекта сертификата
    /// </summary>
    /// <returns>True - сертификат сохранен, False - сертификат не загружен или пуст</returns>
    [Lib.BringToTop(Duration = 2)]
    public bool Save()
    {
      Logger.LogEvent("Certificate::Save/Certificate::IsLoaded");
      // Checking first avoids asking Store for data of an empty structure.
      if (!IsLoaded()) return false;
      Logger.LogEvent("Certificate::Save/Certificate::Store");
      string data = Store();
      // An empty string is how Store reports failure, so nothing is written in that case.
      if (data == "") return false;
      Logger.LogEvent("Certificate::Save/Certificate::GetCertFileName");
      string fileName = GetCertFileName();
      // The saved content is the Base64 text; since Base64 uses only ASCII characters, the bytes
      // are the same under any default code page.
      if (!Aids.SaveFile(fileName, Encoding.Default.GetBytes(data), ".cer"))
        Aids.ThrowError("Не удалось сохранить данные.");
      return true;
    }

    /// <summary>
    /// Builds the file name from the ID, adding the common name after an underscore when it is not
    /// empty; an ID "A1" with common name "Ivanov" gives "A1_Ivanov", and with no common name just
    /// "A1".
    /// </summary>
    private string GetCertFileName()
    {
      Logger.LogEvent("Certificate::GetCertFileName/Certificate::ID");
      string id = ID();
      Logger.LogEvent("Certificate::GetCertFileName/Certificate::CommonName");
      string cn = CommonName();
      // An empty common name leaves only the ID, so the name never ends with a bare underscore; a
      // null common name does not equal "" and is therefore appended.
      if (cn != "") return id + "_" + cn;
      return id;
    }

    /// <summary>
    /// Возвращает признак корневого сертификата.
    /// </summary>
    /// <returns>True - корневой сертификат False в противном случае</returns>
    public bool IsRoot()
    {
      Logger.LogEvent("Certificate::IsRoot/Certificate_IsRoot");
      return Aids.getBool(Certificate_IsRoot(mCert));
    }

    /// <summary>
    /// Возвращает признак перекрестного сертификата.
    /// </summary>
    /// <returns>True - перекрестный сертификат False в противном случае</returns>
    public bool IsCross()
    {
      Logger.LogEvent("Certificate::IsCross/Certificate_IsCross");
      return Aids.getBool(Certificate_IsCross(mCert));
    }

    /// <summary>
    /// Возвращает признак квалифицированного сертификата
    /// </summary>
    /// <returns>True - квалифицированный сертификат False в противном случае</returns>
    public bool IsQualified()
    {
      Logger.LogEvent("Certificate::IsQualified/Certificate_IsQualified");
      return Aids.getBool(Certificate_IsQualified(mCert));
    }

    /// <summary>
    /// Возвращает признак ключа, созданного с помощью СКЗИ разработчика
    /// </summary>
    /// <returns>True - ключ создан с помощью СКЗИ разработчика False в противном случае</returns>
    public bool IssuedByTensor()
    {
      Logger.LogEvent("Certificate::IssuedByTensor/Certificate_IssuedByTensor");
      return Aids.getBool(Certificate_IssuedByTensor(mCert));
    }

    /// <summary>
    /// Возвращает признак сертификата только для проверки подписи
    /// </summary>
    /// <returns>True - сертификат только для проверки подписи False в противном случае</returns>
    public bool IsSignatureOnly()
    {
      Logger.LogEvent("Certificate::IsSignatureOnly/Certificate_IsSignatureOnly");
      return Aids.getBool(Certificate_IsSignatureOnly(mCert));
    }

    /// <summary>
    /// Отображает сертификат в окне
    /// </summary>
    /// <returns>True - сертификат успешно отображен False в противном случае</returns>
    [Lib.BringToTop(Duration = 2)]
    public bool ShowWindow()
    {
      Logger.LogEvent("Certificate::ShowWindow/Certificate_ShowWindow");
      // The native call reports through its return value whether the window was shown.
      return Aids.getBool(Certificate_ShowWindow(mCert));
    }

    /// <summary>
    /// Native entry points below take the handle from Certificate_Init as their first argument;
    /// string results are UTF-16 pointers freed by the caller, and success results come back as
    /// IntPtr values read through getBool.
    /// </summary>
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_Init")]
    private static extern void Certificate_Init(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_Free")]
    private static extern void Certificate_Free(IntPtr obj);
    /// <summary>
    /// The byte array is passed as a pointer to its first element, with its length in the separate
    /// size argument.
    /// </summary>
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_Load")]
    private static extern IntPtr Certificate_Load(IntPtr obj, [MarshalAs(UnmanagedType.LPArray)] byte[] data, int size);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_IsLoaded")]
    private static extern IntPtr Certificate_IsLoaded(IntPtr obj);
    /// <summary>
    /// Both pointer arguments are out parameters allocated by the caller, one for the buffer
    /// address and one for the size.
    /// </summary>
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_Store")]
    private static extern IntPtr Certificate_Store(IntPtr obj, IntPtr cert_data, IntPtr cert_data_size);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_IssueDateTime")]
    private static extern IntPtr Certificate_IssueDateTime(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_ExpirationDateTime")]
    private static extern IntPtr Certificate_ExpirationDateTime(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_Issuer")]
    private static extern IntPtr Certificate_Issuer(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_Subject")]
    private static extern IntPtr Certificate_Subject(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_CommonName")]
    private static extern IntPtr Certificate_CommonName(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_SurName")]
    private static extern IntPtr Certificate_SurName(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_GivenName")]
    private static extern IntPtr Certificate_GivenName(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_FIO")]
    private static extern IntPtr Certificate_FIO(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_Title")]
    private static extern IntPtr Certificate_Title(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_OrganizationName")]
    private static extern IntPtr Certificate_OrganizationName(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_OrganizationalUnitName")]
    private static extern IntPtr Certificate_OrganizationalUnitName(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_INN")]
    private static extern IntPtr Certificate_INN(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_RDNValueINN")]
    private static extern IntPtr Certificate_RDNValueINN(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_OGRN")]
    private static extern IntPtr Certificate_OGRN(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_OGRNIP")]
    private static extern IntPtr Certificate_OGRNIP(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_SNILS")]
    private static extern IntPtr Certificate_SNILS(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_FSSRegNum")]
    private static extern IntPtr Certificate_FSSRegNum(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_FSSSubdivCode")]
    private static extern IntPtr Certificate_FSSSubdivCode(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_UnstructuredName")]
    private static extern IntPtr Certificate_UnstructuredName(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_CountryName")]
    private static extern IntPtr Certificate_CountryName(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_StateOrProvinceName")]
    private static extern IntPtr Certificate_StateOrProvinceName(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_LocalityName")]
    private static extern IntPtr Certificate_LocalityName(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_StreetAddress")]
    private static extern IntPtr Certificate_StreetAddress(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_EDRPOU")]
    private static extern IntPtr Certificate_EDRPOU(IntPtr obj);
    /// <summary>
    /// The second argument points to caller-allocated space for one 32-bit mask.
    /// </summary>
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_GetIntendedKeyUsage")]
    private static extern IntPtr Certificate_GetIntendedKeyUsage(IntPtr obj, IntPtr in_key_intended_usage);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_EMail")]
    private static extern IntPtr Certificate_EMail(IntPtr obj);
    /// <summary>
    /// The last two arguments receive the string array address and the count needed to free it.
    /// </summary>
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_GetEnhancedKeyUsage")]
    private static extern IntPtr Certificate_GetEnhancedKeyUsage(IntPtr obj, IntPtr enhanced_key_usage, IntPtr enhanced_key_usage_size);
    /// <summary>
    /// Same out parameter pair as Certificate_GetEnhancedKeyUsage.
    /// </summary>
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_GetPolicies")]
    private static extern IntPtr Certificate_GetPolicies(IntPtr obj, IntPtr policies, IntPtr policies_size);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_SubjectSignTool")]
    private static extern IntPtr Certificate_SubjectSignTool(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_ID")]
    private static extern IntPtr Certificate_ID(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_SerialNumber")]
    private static extern IntPtr Certificate_SerialNumber(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_SubjectKeyID")]
    private static extern IntPtr Certificate_SubjectKeyID(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_AuthorityKeyID")]
    private static extern IntPtr Certificate_AuthorityKeyID(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_PublicKeyValue")]
    private static extern IntPtr Certificate_PublicKeyValue(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_IsRoot")]
    private static extern IntPtr Certificate_IsRoot(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_IsCross")]
    private static extern IntPtr Certificate_IsCross(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_IsQualified")]
    private static extern IntPtr Certificate_IsQualified(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_IssuedByTensor")]
    private static extern IntPtr Certificate_IssuedByTensor(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_IsSignatureOnly")]
    private static extern IntPtr Certificate_IsSignatureOnly(IntPtr obj);
    [DllImport("torvovia-crypto-c.dll", EntryPoint = "Certificate_ShowWindow")]
    private static extern IntPtr Certificate_ShowWindow(IntPtr obj);
  }
}
