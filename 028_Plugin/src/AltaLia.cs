/*
 * Wraps a native cryptography library for a plugin host: most public methods decode Base64 or take
 * Certificate objects, copy the input into unmanaged memory, call one exported C_ function, copy
 * the native result back and return it as Base64, strings or JSON objects. Native functions report
 * success through a pointer-sized status read with Aids.getBool, and write results into
 * caller-allocated cells that hold a pointer to a native buffer and a size or count. The native
 * buffer is released with Aids.C_FreePtr or Aids.C_FreeArrayArray, and the cells with
 * Marshal.FreeHGlobal. Instance state is small: the provider class last sent to C_SetConfig, the
 * timestamp service address, and the silent flag forwarded when a certificate request is created.
 * CreateDetachedSign, CreateAttachedSign and CreateSignOnHash pass their result through
 * AddTSPToSign, which posts timestamp requests to the configured service and embeds the responses,
 * so those three calls need network access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using Json;

namespace Plugin
{
    /// <summary>
    /// Plugin object exposed to the host, which declares ThreadingMode.SingleThreadApartment and
    /// InstanceMode.SingleInstance to it. The instance fields below are therefore shared by all
    /// callers of the one instance, and Configure changes them for later calls.
    /// </summary>
    [ISBISPluginAttributes(ThreadingMode.SingleThreadApartment, InstanceMode.SingleInstance)]
    public class AltaLia : ISBISPlugin
    {
        #region PInvoke

        /// <summary>
        /// Every import from torvovia-crypto-c.dll returns an IntPtr status that callers test with
        /// Aids.getBool. String parameters are marshalled as UTF-16 (LPWStr) and paired with an
        /// Int32 carrying the managed string's Length, a count of UTF-16 code units rather than
        /// bytes: "Key1" is passed with 4. A trailing pair of IntPtr parameters such as data and
        /// data_size are out cells that the caller allocates and the library fills with a buffer
        /// pointer and a size.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_SetConfig([MarshalAs(UnmanagedType.LPWStr)] String pc, Int32 pc_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_IsAnyProviderInstalled();

        /// <summary>
        /// C_GetProviderNames, C_GetExtendedProviderNames and C_GetContainerNames share one shape:
        /// the first cell receives a pointer to a native array of UTF-16 string pointers and the
        /// second an Int32 entry count, and the caller releases the array through
        /// Aids.C_FreeArrayArray.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_GetProviderNames(IntPtr prov_names, IntPtr size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_GetExtendedProviderNames(IntPtr ext_prov_names, IntPtr size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_GetContainerNames(IntPtr cont_names, IntPtr size);

        /// <summary>
        /// Unlike most imports, the return value here is a pointer to the UTF-16 request text, not
        /// a status; CreateCertificateRequest treats an empty text as failure.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_CreateCertificateRequest(IntPtr cert, [MarshalAs(UnmanagedType.LPWStr)] String cont_name, Int32 cont_name_size, Int32 silent, Int32 use_provider);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_ExportContainerKey([MarshalAs(UnmanagedType.LPWStr)] String cont_name, Int32 cont_name_size, IntPtr key_data, IntPtr key_data_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_DestroyContainer([MarshalAs(UnmanagedType.LPWStr)] String cont_name, Int32 cont_name_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_InstallCertificateIntoContainer(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String cont_name, Int32 cont_name_size);

        /// <summary>
        /// key_data and key_data_size are inputs here: the caller passes its own buffer and a plain
        /// Int32 length, not an out cell.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_ImportContainer([MarshalAs(UnmanagedType.LPWStr)] String cont_name, Int32 cont_name_size, IntPtr key_data, Int32 key_data_size, IntPtr cert);

        /// <summary>
        /// certs points to a native array of certificate handles, with certs_size giving the number
        /// of entries rather than a byte count.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_ImportContainerEx([MarshalAs(UnmanagedType.LPWStr)] String cont_name, Int32 cont_name_size, IntPtr key_data, Int32 key_data_size, IntPtr certs, Int32 certs_size, [MarshalAs(UnmanagedType.LPWStr)] String pass, Int32 pass_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_LoadCertificateFromContainer([MarshalAs(UnmanagedType.LPWStr)] String cont_name, Int32 cont_name_size, IntPtr obj);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_LoadCertificateFromContainerWithUsage([MarshalAs(UnmanagedType.LPWStr)] String cont_name, Int32 cont_name_size, IntPtr obj, Int32 crypto_usage);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_CertificateGetPrivateKey(IntPtr cert, [MarshalAs(UnmanagedType.LPWStr)] String cont_name, Int32 cont_name_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_CertificateHasPrivateKey(IntPtr cert);

        /// <summary>
        /// Signing, verification, encryption and hashing imports take input as a pointer plus an
        /// Int32 byte length; where they produce output they also take the two out cells for the
        /// result pointer and its size.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_CreateDetachedSign(IntPtr source_data, Int32 source_data_size, IntPtr cert, IntPtr detached_sign_data, IntPtr detached_sign_data_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_CreateAttachedSign(IntPtr source_data, Int32 source_data_size, IntPtr cert, IntPtr attached_sign_data, IntPtr attached_sign_data_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_DetachedSignIsValid(IntPtr source_data, Int32 source_data_size, IntPtr detached_sign_data, Int32 detached_sign_data_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_AttachedSignIsValid(IntPtr signed_data, Int32 signed_data_size);

        /// <summary>
        /// enc_certs is a native array of recipient certificate handles with certs_size entries,
        /// built by EncryptData.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_EncryptData(IntPtr source_data, Int32 source_data_size, IntPtr enc_certs, Int32 certs_size, IntPtr enc_data, IntPtr enc_data_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_DecryptData(IntPtr enc_data, Int32 enc_data_size, IntPtr cert, IntPtr data, IntPtr data_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_GetSignerCertificate(IntPtr sign_data, Int32 sign_data_size, IntPtr cert);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_HashData(IntPtr source_data, Int32 source_data_size, IntPtr hashed_data, IntPtr hashed_data_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_CreateSignOnHash(IntPtr hashed_data, Int32 hashed_data_size, IntPtr signer_cert, IntPtr signed_data, IntPtr signed_data_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_DetachedSignIsValidByHash(IntPtr hashed_data, Int32 hashed_data_size, IntPtr detached_sign_data, Int32 detached_sign_data_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_SignXML(IntPtr xml_data, Int32 xml_data_size, IntPtr cert, IntPtr xml_sign, IntPtr xml_sign_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_SignXMLFMS(IntPtr xml_data, Int32 xml_data_size, IntPtr cert, IntPtr xml_sign, IntPtr xml_sign_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_EncryptXML(IntPtr xml_data, Int32 xml_data_size, IntPtr cert, IntPtr enc_xml, IntPtr enc_xml_size);

        /// <summary>
        /// Produces three out cells: a pointer to an array of request pointers, an Int32 request
        /// count, and a pointer to an array of Int32 request sizes; AddTSPToSign reads all three.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr С_CreateTSPRequests(IntPtr sign_data, Int32 sign_data_size, IntPtr tsp_requests, IntPtr tsp_requests_cnt, IntPtr tsp_requests_sizes);

        /// <summary>
        /// Takes signs_cnt parallel arrays: request pointers with their sizes and response pointers
        /// with their sizes, and writes the timestamped signature into the last two out cells.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_AddTSPAttributes(IntPtr sign_data, Int32 sign_data_size, Int32 signs_cnt, IntPtr tsp_requests, IntPtr tsp_requests_sizes, IntPtr tsp_responses, IntPtr tsp_responses_sizes, IntPtr sign_data_with_tsp, IntPtr sign_data_with_tsp_size);

        /// <summary>
        /// cert_pos selects the signer inside the message by zero-based index; comment is
        /// marshalled as UTF-16 with its code-unit length.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_AddCommentToDetachedSign(IntPtr sign_data, Int32 sign_data_size, [MarshalAs(UnmanagedType.LPWStr)] String comment, Int32 comment_size, Int32 cert_pos, IntPtr commented_sign_data, IntPtr commented_sign_data_size);

        /// <summary>
        /// comment is a single out cell that receives a pointer to a null-terminated UTF-16 string,
        /// with no size cell.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_GetCommentFromSign(IntPtr sign_data, Int32 sign_data_size, Int32 cert_pos, IntPtr comment);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_EnableCryptographyLogging([MarshalAs(UnmanagedType.LPWStr)] String file_path, Int32 file_path_size);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_DisableCryptographyLogging();

        /// <summary>
        /// Fills three out cells: a pointer to an array of Int32 slot ids, a pointer to an array of
        /// UTF-16 name pointers, and the shared entry count.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_ListRutokenECP(IntPtr rt_slots_list, IntPtr rt_names_list, IntPtr rt_list_size);

        /// <summary>
        /// admin arrives as 0 or 1, converted from Boolean by ChangeRutokenECPPin.
        /// </summary>
        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_ChangeRutokenECPPin(Int32 slot_id, [MarshalAs(UnmanagedType.LPWStr)] String old_pin, Int32 old_pin_size, [MarshalAs(UnmanagedType.LPWStr)] String new_pin, Int32 new_pin_size, Int32 admin);

        [DllImport("torvovia-crypto-c.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr C_ChangeRutokenECPName(Int32 slot_id, [MarshalAs(UnmanagedType.LPWStr)] String pin, Int32 pin_size, [MarshalAs(UnmanagedType.LPWStr)] String name, Int32 name_size);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetModuleHandleExA(Int32 dwFlags, String ModuleName, ref IntPtr phModule);

        #endregion

        /// <summary>
        /// Provider class last sent to C_SetConfig. It starts null, so the first Configure call
        /// sends even an empty value, and later calls resend only when the value changes.
        /// </summary>
        private String providerClass;
        /// <summary>
        /// Fallback timestamp service used whenever Configure's parameters lack a tspService key.
        /// </summary>
        private String defaultTspService = @"https://tsp-service.example/tsp/tsp.srf";
        /// <summary>
        /// Address that AddTSPToSign posts timestamp queries to; Configure reassigns it on every
        /// call.
        /// </summary>
        private String tspService;
        /// <summary>
        /// Forwarded as an Int32 to C_CreateCertificateRequest. Only the constructor, which sets
        /// false, and SetSilentMode write it.
        /// </summary>
        private Boolean silentMode;


        /// <param name="Params">Параметры</param>
        public AltaLia(JsonObject Params)
        {
            // Configuring in the constructor means C_SetConfig has been called once before any
            // other member of the instance can be used.
            Logger.LogEvent("AltaLia::AltaLia/Configure");
            Configure(Params);
            // Certificate requests are created with silent = false until SetSilentMode(true) is
            // called.
            silentMode = false;
        }


        /// <summary>
        /// Конфигурирование плагина
        /// </summary>
        /// <param name="Params">Параметры</param>
        public void Configure(JsonObject Params)
        {
            Logger.LogEvent("AltaLia::Configure");
            // A missing providerClass key becomes the empty string. Because providerClass starts
            // null, that empty string still counts as a change on the first call and is sent to
            // the library.
            var newProviderClass = Params.ContainsKey("providerClass") ? Params["providerClass"].ToString() : "";
            Logger.LogEvent("AltaLia::Configure/newProviderClass: " + newProviderClass);
            // C_SetConfig is called only when the class differs from the stored one: calling
            // Configure twice with providerClass "A" sends "A" once, and a later call with "B"
            // sends "B".
            if (providerClass != newProviderClass)
            {
                Logger.LogEvent("AltaLia::Configure/C_SetConfig");
                var rc = C_SetConfig(newProviderClass, newProviderClass.Length);
                // The stored value is updated whatever C_SetConfig returned, so a later Configure
                // with the same value does not call the library again.
                providerClass = newProviderClass;
                Logger.LogEvent("AltaLia::Configure/providerClass: " + providerClass);
            }
            // Unlike providerClass, tspService is recomputed on every call: a Configure without
            // the key reverts to defaultTspService even if an earlier call set another address.
            tspService = Params.ContainsKey("tspService") ? Params["tspService"].ToString() : defaultTspService;
            Logger.LogEvent("AltaLia::Configure/tspService: " + tspService);
            Logger.LogEvent("AltaLia::Configure/finish");
        }

        // Деструктор
        ~AltaLia()
        {
        }

        /// <summary>
        /// Установить или сбросить функциональность плагина отображать окна для пользовательского взаимодействия
        /// </summary>
        /// <param name="silent">Будет ли работать пользовательское окно - False или не будет - True</param>
        public void SetSilentMode(Boolean silent)
        {
            // Within this class the flag is read only by CreateCertificateRequest.
            silentMode = silent;
        }

        /// <summary>
        /// Наличие криптопровайдера в системе
        /// </summary>
        /// <returns>
        /// True - криптопровайдер установлен и работоспособен, False - криптопровайдер не установлен или не работоспособен
        /// </returns>
        public Boolean IsAnyProviderInstalled()
        {
            Logger.LogEvent("AltaLia::IsAnyProviderInstalled/C_IsAnyProviderInstalled");
            // The native status is returned directly; a false result raises no error and leaves no
            // error text to read.
            return Aids.getBool(C_IsAnyProviderInstalled());
        }

        /// <summary>
        /// Имена установленных криптопровайдеров
        /// </summary>
        /// <returns>
        /// Массив имен криптопровайдеров
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public String[] GetProviderNames()
        {
            Logger.LogEvent("AltaLia::GetProviderNames");
            // Placeholder replaced once the native count is known.
            String[] ret = { };
            // Out cell for the pointer to the native name array; the cell below receives the
            // number of entries.
            var pprov_names = Marshal.AllocHGlobal(Aids.PtrSize);
            var size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            Logger.LogEvent("AltaLia::GetProviderNames/C_GetProviderNames");
            // On failure only the two cells exist, so they are freed before the error is reported
            // and there is no native array to release.
            if (!Aids.getBool(C_GetProviderNames(pprov_names, size)))
            {
                Marshal.FreeHGlobal(size);
                Marshal.FreeHGlobal(pprov_names);
                Aids.ThrowLastError("Не удалось получить имена криптопровайдеров.");
            }
            // The count is read first because it sizes the managed result and bounds the walk over
            // the native pointer array.
            var cnt = Marshal.ReadInt32(size);
            ret = new String[cnt];
            var prov_names = Marshal.ReadIntPtr(pprov_names);
            Logger.LogEvent("AltaLia::GetProviderNames/Marshal::ReadIntPtrs");
            for (var i = 0; i < cnt; i++)
            {
                // Entry i sits i * Aids.PtrSize bytes into the array, so with 8-byte pointers the
                // third name (i = 2) is read at offset 16. PtrToStringUni then copies UTF-16
                // characters up to the terminating null.
                var prov = Marshal.ReadIntPtr(prov_names, i * Aids.PtrSize);
                ret[i] = Marshal.PtrToStringUni(prov);
            }
            Logger.LogEvent("AltaLia::GetProviderNames/Aids::C_FreeArrayArray");
            // All names have been copied into managed strings before the native array is handed to
            // Aids.C_FreeArrayArray with the same count, so ret holds no native pointers.
            Aids.C_FreeArrayArray(prov_names, cnt);
            Marshal.FreeHGlobal(size);
            Marshal.FreeHGlobal(pprov_names);
            return ret;
        }

        /// <summary>
        /// Расширенные имена установленных криптопровайдеров
        /// </summary>
        /// <returns>
        /// Массив имен криптопровайдеров
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public String[] GetExtendedProviderNames()
        {
            // Same sequence as GetProviderNames; only the native source of the names,
            // C_GetExtendedProviderNames, differs.
            Logger.LogEvent("AltaLia::GetExtendedProviderNames");
            String[] ret = { };
            var pextprov_names = Marshal.AllocHGlobal(Aids.PtrSize);
            var size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            Logger.LogEvent("AltaLia::GetExtendedProviderNames/C_GetExtendedProviderNames");
            if (!Aids.getBool(C_GetExtendedProviderNames(pextprov_names, size)))
            {
                Marshal.FreeHGlobal(size);
                Marshal.FreeHGlobal(pextprov_names);
                Aids.ThrowLastError("Не удалось получить имена криптопровайдеров.");
            }
            var cnt = Marshal.ReadInt32(size);
            ret = new String[cnt];
            var prov_names = Marshal.ReadIntPtr(pextprov_names);
            Logger.LogEvent("AltaLia::GetExtendedProviderNames/Marshal::ReadIntPtrs");
            for (var i = 0; i < cnt; i++)
            {
                var prov = Marshal.ReadIntPtr(prov_names, i * Aids.PtrSize);
                ret[i] = Marshal.PtrToStringUni(prov);
            }
            Logger.LogEvent("AltaLia::GetExtendedProviderNames/Aids::C_FreeArrayArray");
            Aids.C_FreeArrayArray(prov_names, cnt);
            Marshal.FreeHGlobal(size);
            Marshal.FreeHGlobal(pextprov_names);
            return ret;
        }

        /// <summary>
        /// Имена открытых ключевых контейнеров
        ///  </summary>
        /// <returns>
        /// Массив имен установленных ключевых контейнеров
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public String[] GetContainerNames()
        {
            // Same sequence as GetProviderNames against C_GetContainerNames. _GetCertificates
            // feeds each returned name to LoadCertificateFromContainer.
            Logger.LogEvent("AltaLia::GetContainerNames");
            String[] ret = { };
            var pcont_names = Marshal.AllocHGlobal(Aids.PtrSize);
            var size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            Logger.LogEvent("AltaLia::GetContainerNames/C_GetContainerNames");
            if (!Aids.getBool(C_GetContainerNames(pcont_names, size)))
            {
                Marshal.FreeHGlobal(size);
                Marshal.FreeHGlobal(pcont_names);
                Aids.ThrowLastError("Не удалось получить имена контейнеров.");
            }
            var cnt = Marshal.ReadInt32(size);
            ret = new String[cnt];
            var cont_names = Marshal.ReadIntPtr(pcont_names);
            Logger.LogEvent("AltaLia::GetContainerNames/Marshal::ReadIntPtr");
            for (var i = 0; i < cnt; i++)
            {
                var cont = Marshal.ReadIntPtr(cont_names, i * Aids.PtrSize);
                ret[i] = Marshal.PtrToStringUni(cont);
            }
            Logger.LogEvent("AltaLia::GetContainerNames/Aids::C_FreeArrayArray");
            Aids.C_FreeArrayArray(cont_names, cnt);
            Marshal.FreeHGlobal(size);
            Marshal.FreeHGlobal(pcont_names);
            return ret;
        }

        /// <summary>
        /// Builds one JSON object per container whose certificate loads. A container whose load
        /// throws is skipped, so the result can be shorter than GetContainerNames: three containers
        /// with one failing load give two objects. Errors from GetContainerNames itself are not
        /// caught.
        /// </summary>
        public JsonObject[] _GetCertificates()
        {
            Logger.LogEvent("AltaLia::_GetCertificates");
            var a = new List<JsonObject>();
            Logger.LogEvent("AltaLia::_GetCertificates/AltaLia::GetContainerNames");
            var container_names = GetContainerNames();
            foreach (var container_name in container_names)
            {
                // A new Certificate is made for each container because
                // LoadCertificateFromContainer expects an object with no certificate loaded yet.
                var cert = NewCertificate();
                try
                {
                    Logger.LogEvent("AltaLia::_GetCertificates/AltaLia::LoadCertificateFromContainer");
                    LoadCertificateFromContainer(container_name, cert, 0);
                }
                catch (Exception)
                {
                    // A failed load only skips this container; the loop continues with the next
                    // name.
                    continue;
                }
                Logger.LogEvent("AltaLia::_GetCertificates/Certificate::Parse");
                // Parse supplies the base JSON object, to which the two keys below are added.
                var o = cert.Parse();
                Logger.LogEvent("AltaLia::_GetCertificates/JsonConvert::Deserialize");
                // The Certificate is serialized with its metadata and deserialized into a
                // JsonObject, so the caller gets a JSON form of the object under "object" next to
                // the parsed fields.
                o.Add("object", JsonConvert.Deserialize<JsonObject>(JsonConvert.SerializeWithMetaInf(cert, false)));
                // The container name is kept so that the caller can pass it back to methods that
                // take cont_name.
                o.Add("container_name", container_name);
                a.Add(o);
            }
            Logger.LogEvent("AltaLia::_GetCertificates/ToArray");
            return a.ToArray();
        }


        /// <summary>
        /// Создаёт новый объект в памяти плагина
        /// </summary>
        /// <returns>Ссылку на объект Certificate</returns>
        public Certificate NewCertificate()
        {
            // Objects are registered with the host through RegisterInnerISBISObject before they
            // are returned; Certificate passes true as the second argument, while
            // NewCertificateRequest uses the single-argument form.
            var Result = new Certificate();
            RegisterInnerISBISObject(Result, true);
            return Result;
        }

        /// <summary>
        /// Создаёт новый объект в памяти плагина
        /// </summary>
        /// <returns>Ссылку на объект CertificateRequest</returns>
        public CertificateRequest NewCertificateRequest()
        {
            var Result = new CertificateRequest();
            RegisterInnerISBISObject(Result);
            return Result;
        }

        /// <summary>
        /// Экспортировать контейнер ключа сертификата
        /// </summary>
        /// <param name="cont_name">Имя контейнера ключа</param>
        /// <returns>
        /// В base64 экспортированный контейнер встроенными средствами криптопровайдера
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public String ExportContainerKey(String cont_name)
        {
            // cont_name must not be null: its Length is read before the native call, which would
            // raise NullReferenceException.
            Logger.LogEvent("AltaLia::ExportContainerKey");
            var key_data = Marshal.AllocHGlobal(Aids.PtrSize);
            var key_data_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            Logger.LogEvent("AltaLia::ExportContainerKey/C_ExportContainerKey");
            // On success the first cell holds a pointer to a native key buffer and the second its
            // byte size.
            if (!Aids.getBool(C_ExportContainerKey(cont_name, cont_name.Length, key_data, key_data_size)))
            {
                Marshal.FreeHGlobal(key_data_size);
                Marshal.FreeHGlobal(key_data);
                Aids.ThrowLastError("Не удалось экспортировать ключевой контейнер.");
            }
            // Exactly size bytes are copied, so a 1,024-byte export becomes a 1,368-character
            // Base64 string (342 groups of 4).
            var size = Marshal.ReadInt32(key_data_size);
            var pkey_data = Marshal.ReadIntPtr(key_data);
            var key = new byte[size];
            Marshal.Copy(pkey_data, key, 0, size);
            // The native buffer is released only after Marshal.Copy has taken the bytes, and the
            // cells are freed after reading them.
            Aids.C_FreePtr(pkey_data);
            Marshal.FreeHGlobal(key_data_size);
            Marshal.FreeHGlobal(key_data);
            return Convert.ToBase64String(key);
        }

        /// <summary>
        /// Уничтожить контейнер ключа
        /// </summary>
        /// <param name="cont_name">Имя контейнера ключа</param>
        /// <returns>
        /// True - контейнер ключа уничтожен, False - контейнер ключа не найден (или не уничтожен)
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public Boolean DestroyContainer(String cont_name)
        {
            Logger.LogEvent("AltaLia::DestroyContainer/C_DestroyContainer");
            // The only return statement yields true; a false native status is sent to
            // Aids.ThrowLastError instead of being returned as false.
            if (!Aids.getBool(C_DestroyContainer(cont_name, cont_name.Length)))
            {
                Aids.ThrowLastError("Не удалось удалить ключевой контейнер.");
            }
            return true;
        }

        /// <summary>
        /// Создать запрос сертификата
        /// </summary>
        /// <param name="req">Структура с полями запроса сертификата</param>
        /// <param name="cont_name">Имя контейнера ключа</param>
        /// <param name="use_provider">Указание провайдера хранения ключей</param>
        /// <returns>
        /// Массив строк {Сохранённая структура запроса, Запрос сертификата(Certificate Request)}
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public String[] CreateCertificateRequest(CertificateRequest req, String cont_name="", Int32 use_provider=0)
        {
            Logger.LogEvent("AltaLia::CreateCertificateRequest/C_CreateCertificateRequest");
            // req.getCertificateRequest() supplies the native handle of the request fields,
            // silentMode is converted with Aids.BoolToInt, and the default cont_name "" is passed
            // with length 0.
            var preq = C_CreateCertificateRequest(req.getCertificateRequest(), cont_name, cont_name.Length, Aids.BoolToInt(silentMode), use_provider);
            // The text is copied into a managed string and the native pointer freed before the
            // check, so the test below works only on managed data.
            String req_str = Marshal.PtrToStringUni(preq);
            Aids.C_FreePtr(preq);
            // An empty request text is the failure signal here, because this import returns no
            // separate status.
            if (req_str == "")
            {
                Aids.ThrowLastError("Не удалось создать запрос сертификата.");
            }
            var ret = new String[2];
            Logger.LogEvent("AltaLia::CreateCertificateRequest/CertificateRequest::Store");
            // Store runs only after the request text exists. ret[0] holds the stored request
            // structure and ret[1] the request text.
            ret[0] = req.Store();
            ret[1] = req_str;
            return ret;
        }

        /// <summary>
        /// Установить контейнер с ключом
        /// </summary>
        /// <param name="cert">Сертификат</param>
        /// <param name="cont_name">Имя контейнера ключа</param>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 5)]
        public void InstallCertificateIntoContainer(Certificate cert, String cont_name="")
        {
            Logger.LogEvent("AltaLia::InstallCertificateIntoContainer/C_InstallCertificateIntoContainer");
            // cert.getCertificate() passes the native handle held by the Certificate object; the
            // default cont_name "" goes with length 0.
            if (!Aids.getBool(C_InstallCertificateIntoContainer(cert.getCertificate(), cont_name, cont_name.Length)))
            {
                Aids.ThrowLastError("Не удалось установить сертификат в контейнер.");
            }
        }

        /// <summary>
        /// Загрузить сертификат из контейнера ключа
        /// </summary>
        /// <param name="cont_name">Имя контейнера ключа</param>
        /// <param name="cert">Объект сертификата, вновь созданный методом NewCertificate(), 
        /// в этом объекте не должно быть загруженного сертификата, 
        /// иначе - будет сгенерировано исключение</param>
        ///  <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public void LoadCertificateFromContainer(String cont_name, Certificate cert, Int32 crypto_usage = 0)
        {
            Logger.LogEvent("AltaLia::LoadCertificateFromContainer");
            // crypto_usage 0, the default, selects the plain loader. Any other value, for example
            // 2, is passed unchanged to C_LoadCertificateFromContainerWithUsage. Both branches
            // report failure with the same message.
            if (crypto_usage == 0)
            {
                Logger.LogEvent("AltaLia::LoadCertificateFromContainer/C_LoadCertificateFromContainer");
                if (!Aids.getBool(C_LoadCertificateFromContainer(cont_name, cont_name.Length, cert.getCertificate())))
                {
                    Aids.ThrowLastError("Не удалось загрузить сертификат из контейнера.");
                }
            }
            else
            {
                Logger.LogEvent("AltaLia::LoadCertificateFromContainer/C_LoadCertificateFromContainerWithUsage");
                if (!Aids.getBool(C_LoadCertificateFromContainerWithUsage(cont_name, cont_name.Length, cert.getCertificate(), crypto_usage)))
                {
                    Aids.ThrowLastError("Не удалось загрузить сертификат из контейнера.");
                }
            }
        }

        /// <summary>
        /// Импортировать (добавить) контейнер ключа, ранее экспортированный из другого рабочего места
        /// </summary>
        /// <param name="cont_name">Имя контейнера ключа</param>
        /// <param name="key_data">Контейнер ранее экспортированный встроенными средствами криптопровайдера и закодированный в base64</param>
        /// <param name="cert">Сертификат, выпущенный для этого контейнера и закодированный в base64
        /// Для совместимости с прежними версиями плагина, если передается строка null или пустая строка, 
        /// то будет сгенерировано исключение</param>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public void ImportContainer(String cont_name, String key_data, Certificate cert)
        {
            Logger.LogEvent("AltaLia::ImportContainerEx");
            // Invalid Base64 raises FormatException here, before any unmanaged memory is
            // allocated.
            var key = System.Convert.FromBase64String(key_data);
            var pkey = Marshal.AllocHGlobal(key.Length);
            Marshal.Copy(key, 0, pkey, key.Length);
            // Because the native call is inside try/finally, pkey is freed both after success and
            // when the error path leaves the method.
            try
            { 
                Logger.LogEvent("AltaLia::ImportContainerEx/C_ImportContainer");
                // key.Length is a byte count after decoding, not the length of the Base64 text.
                if (!Aids.getBool(C_ImportContainer(cont_name, cont_name.Length, pkey, key.Length, cert.getCertificate())))
                {
                    Aids.ThrowLastError("Не удалось создать ключевой контейнер.");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pkey);
            }
        }

        /// <summary>
        /// Импортировать (добавить) контейнер ключа (расширенный), доступный на файловой системе
        /// </summary>
        /// <param name="cont_name">Имя контейнера ключа</param>
        /// <param name="key_data_file">Файл контейнера</param>
        /// <param name="certs">Массив сертификатов, выпущенных для этого контейнера</param>
        /// <param name="pass">Пароль</param>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public void ImportContainerEx(String cont_name, String key_data_file, Certificate[] certs, String pass="")
        {
            Logger.LogEvent("AltaLia::ImportContainerEx");
            // Empty array that Aids.ReadDataFromFile replaces through ref with the file's bytes.
            var key = new byte[0];
            Logger.LogEvent("AltaLia::ImportContainerEx/Aids::ReadDataFromFile");
            if (!Aids.ReadDataFromFile(key_data_file, ref key))
            {
                // A read failure is reported with the file path through Aids.ThrowError rather
                // than with the native last error, since no native call has been made yet.
                Aids.ThrowError("Не удалось прочитать файл с секретным ключом по пути: " + key_data_file);
            }
            var pkey = Marshal.AllocHGlobal(key.Length);
            Marshal.Copy(key, 0, pkey, key.Length);
            // Native array of certificate handles, one pointer-sized slot per element: three
            // certificates with 8-byte pointers need 24 bytes. An empty certs array allocates zero
            // bytes and passes a count of 0.
            var pcerts = Marshal.AllocHGlobal(certs.Length * Aids.PtrSize);
            for (Int32 i = 0; i < certs.Length; ++i)
            {
                Marshal.WriteIntPtr(pcerts, i * Aids.PtrSize, certs[i].getCertificate());
            }
            // The try starts after both buffers are filled; its finally frees the key copy and the
            // handle array.
            try
            {
                Logger.LogEvent("AltaLia::ImportContainerEx/C_ImportContainer");
                // pass defaults to "" and is then sent with length 0.
                if (!Aids.getBool(C_ImportContainerEx(cont_name, cont_name.Length, pkey, key.Length, pcerts, certs.Length, pass, pass.Length)))
                {
                    Aids.ThrowLastError("Не удалось создать ключевой контейнер.");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(pkey);
                Marshal.FreeHGlobal(pcerts);
            }
        }

        /// <summary>
        /// Извлечь секретный ключ из сертификата 
        /// и установить в контейнер ключа, созданный запросом сертификата.
        /// Сертификат сохраняется в контейнере ключа.
        /// Эта функция используется для выдачи сертификата по запросу
        /// </summary>
        /// <param name="cert">Сертификат</param>
        /// <param name="cont_name">Имя контейнера ключа</param>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 5)]
        public void CertificateGetPrivateKey(Certificate cert, String cont_name="")
        {
            Logger.LogEvent("AltaLia::CertificateGetPrivateKey/C_CertificateGetPrivateKey");
            // The certificate handle and container name go to the library in one call; failure is
            // reported through the native last error.
            if (!Aids.getBool(C_CertificateGetPrivateKey(cert.getCertificate(), cont_name, cont_name.Length)))
            {
                Aids.ThrowLastError("Не удалось извлечь секретный ключ сертификата.");
            }
        }

        /// <summary>
        /// Проверка наличия секретного ключа сертификата
        /// </summary>
        /// <param name="cert">Сертификат</param>
        /// <returns>
        /// True - секретный ключ в сертификате есть, False - секретного ключа в сертификате нет
        /// </returns>
        public Boolean CertificateHasPrivateKey(Certificate cert)
        {
            Logger.LogEvent("AltaLia::CertificateHasPrivateKey/C_CertificateHasPrivateKey");
            // Returns the native status directly and raises no error when the key is absent.
            return Aids.getBool(C_CertificateHasPrivateKey(cert.getCertificate()));
        }

        /// <summary>
        /// Создать отсоединённую подпись
        /// </summary>
        /// <param name="source_data">Исходные данные, определенные в закодированном в Base64</param>
        /// <param name="cert">Сертификат</param>
        /// <returns>
        /// Отсоединённую подпись, закодированную в Base64
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public String CreateDetachedSign(String source_data, Certificate cert)
        {
            Logger.LogEvent("AltaLia::CreateDetachedSign");
            // The input is decoded from Base64 first; the native call works on the raw bytes.
            var source = Convert.FromBase64String(source_data);
            // Two out cells: one receives the pointer to the native signature buffer, the other
            // its byte size.
            var detached_sign_data = Marshal.AllocHGlobal(Aids.PtrSize);
            var detached_sign_data_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var source_data_ = Marshal.AllocHGlobal(source.Length);
            Marshal.Copy(source, 0, source_data_, source.Length);
            Logger.LogEvent("AltaLia::CreateDetachedSign/C_CreateDetachedSign");
            // cert.getCertificate() supplies the signer handle; source.Length is the decoded byte
            // count.
            if (!Aids.getBool(C_CreateDetachedSign(source_data_, source.Length, cert.getCertificate(), detached_sign_data, detached_sign_data_size)))
            {
                Marshal.FreeHGlobal(source_data_);
                Marshal.FreeHGlobal(detached_sign_data_size);
                Marshal.FreeHGlobal(detached_sign_data);
                // GetPossibleErrorReason is evaluated before Aids.ThrowLastError. It appends the
                // licence hint when the crypto error text matches the entry for
                // C_CreateDetachedSign, and otherwise appends an empty string.
                Aids.ThrowLastError("Не удалось создать отсоединённую подпись. " + GetPossibleErrorReason("C_CreateDetachedSign"));
            }
            var size = Marshal.ReadInt32(detached_sign_data_size);
            // The size is read before the pointer, and both are read before any cell is freed.
            var pdetached_sign_data = Marshal.ReadIntPtr(detached_sign_data);
            var ret = new byte[size];
            Marshal.Copy(pdetached_sign_data, ret, 0, size);
            Logger.LogEvent("AltaLia::CreateDetachedSign/Aids::C_FreePtr");
            // Once the bytes are copied, the native signature buffer is released, and then the
            // input copy and both cells.
            Aids.C_FreePtr(pdetached_sign_data);
            Marshal.FreeHGlobal(source_data_);
            Marshal.FreeHGlobal(detached_sign_data_size);
            Marshal.FreeHGlobal(detached_sign_data);

            // The raw signature goes through AddTSPToSign before encoding, so this call also posts
            // to tspService and fails with a PluginException if the timestamp requests cannot be
            // sent.
            return Convert.ToBase64String(AddTSPToSign(ret));
        }

        /// <summary>
        /// Создать присоединённую подпись
        /// </summary>
        /// <param name="source_data">Исходные данные, определенные в закодированном в Base64</param>
        /// <param name="cert">Сертификат</param>
        /// <returns>
        /// Присоединённую подпись, закодированную в Base64
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public String CreateAttachedSign(String source_data, Certificate cert)
        {
            // Same marshalling as CreateDetachedSign against C_CreateAttachedSign, including the
            // licence hint lookup and the timestamp step; only the native entry point and the hint
            // key differ.
            Logger.LogEvent("AltaLia::CreateAttachedSign");
            var source = Convert.FromBase64String(source_data);
            var attached_sign_data = Marshal.AllocHGlobal(Aids.PtrSize);
            var attached_sign_data_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var source_data_ = Marshal.AllocHGlobal(source.Length);
            Marshal.Copy(source, 0, source_data_, source.Length);
            Logger.LogEvent("AltaLia::CreateAttachedSign/C_CreateAttachedSign");
            if (!Aids.getBool(C_CreateAttachedSign(source_data_, source.Length, cert.getCertificate(), attached_sign_data, attached_sign_data_size)))
            {
                Marshal.FreeHGlobal(source_data_);
                Marshal.FreeHGlobal(attached_sign_data_size);
                Marshal.FreeHGlobal(attached_sign_data);
                Aids.ThrowLastError("Не удалось создать присоединённую подпись. " + GetPossibleErrorReason("C_CreateAttachedSign"));
            }
            var size = Marshal.ReadInt32(attached_sign_data_size);
            var pattached_sign_data = Marshal.ReadIntPtr(attached_sign_data);
            var ret = new byte[size];
            Marshal.Copy(pattached_sign_data, ret, 0, size);
            Logger.LogEvent("AltaLia::CreateAttachedSign/Aids::C_FreePtr");
            Aids.C_FreePtr(pattached_sign_data);
            Marshal.FreeHGlobal(source_data_);
            Marshal.FreeHGlobal(attached_sign_data_size);
            Marshal.FreeHGlobal(attached_sign_data);

            // As with detached signatures, the returned Base64 is the timestamped signature from
            // AddTSPToSign, not the raw native output.
            return Convert.ToBase64String(AddTSPToSign(ret));
        }

        /// <summary>
        /// Проверить отсоединённую подпись
        /// </summary>
        /// <param name="source_data">Исходные данные, определенные в закодированном в Base64</param>
        /// <param name="detached_sign_data">Отсоединённая подпись, закодированная в Base64</param>
        /// <returns>
        /// True - подпись корректна, False - подпись некорректна
        /// </returns>
        public Boolean DetachedSignIsValid(String source_data, String detached_sign_data)
        {
            // The native status becomes the result, so a failed check returns false rather than
            // raising an error; only invalid Base64 in either argument throws (FormatException).
            Logger.LogEvent("AltaLia::DetachedSignIsValid");
            var source = Convert.FromBase64String(source_data);
            var detached_sign = Convert.FromBase64String(detached_sign_data);
            var pdetached_sign_data = Marshal.AllocHGlobal(detached_sign.Length);
            var source_data_ = Marshal.AllocHGlobal(source.Length);
            Marshal.Copy(source, 0, source_data_, source.Length);
            Marshal.Copy(detached_sign, 0, pdetached_sign_data, detached_sign.Length);
            Logger.LogEvent("AltaLia::DetachedSignIsValid/C_DetachedSignIsValid");
            // Both buffers are passed with their decoded byte lengths, source first and signature
            // second.
            var ret = Aids.getBool(C_DetachedSignIsValid(source_data_, source.Length, pdetached_sign_data, detached_sign.Length));
            // Both copies are freed after the status is read, on either result.
            Marshal.FreeHGlobal(pdetached_sign_data);
            Marshal.FreeHGlobal(source_data_);
            return ret;
        }

        /// <summary>
        /// Проверить прикреплённую подпись
        /// </summary>
        /// <param name="signed_data">Подписанное сообщение, закодированное в Base64</param>
        /// <returns>
        /// True - подпись корректна, False - подпись некорректна
        /// </returns>
        public Boolean AttachedSignIsValid(String signed_data)
        {
            // An attached signature carries its content, so only one buffer is passed; as with
            // DetachedSignIsValid, false comes back as a value rather than an error.
            Logger.LogEvent("AltaLia::AttachedSignIsValid");
            var signed = Convert.FromBase64String(signed_data);
            var signed_data_ = Marshal.AllocHGlobal(signed.Length);
            Marshal.Copy(signed, 0, signed_data_, signed.Length);
            Logger.LogEvent("AltaLia::AttachedSignIsValid/C_AttachedSignIsValid");
            var ret = Aids.getBool(C_AttachedSignIsValid(signed_data_, signed.Length));
            Marshal.FreeHGlobal(signed_data_);
            return ret;
        }

        /// <summary>
        /// Зашифровать данные
        /// </summary>
        /// <param name="source_data">Исходные данные, определенные в закодированном в Base64</param>
        /// <param name="enc_certs">Сертификаты получателей</param>
        /// <returns>
        /// Закодированные в Base64 зашифрованные данные
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public String EncryptData(String source_data, Certificate[] enc_certs)
        {
            // Encrypts for every certificate in enc_certs. The result is returned without a
            // timestamp step.
            Logger.LogEvent("AltaLia::EncryptData");
            var source = Convert.FromBase64String(source_data);
            var penc_data = Marshal.AllocHGlobal(Aids.PtrSize);
            var penc_data_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var source_data_ = Marshal.AllocHGlobal(source.Length);
            Marshal.Copy(source, 0, source_data_, source.Length);
            // One pointer-sized slot per recipient: two certificates give two handle entries at
            // offsets 0 and Aids.PtrSize.
            var certs = Marshal.AllocHGlobal(enc_certs.Length*Aids.PtrSize);
            for (int i = 0; i < enc_certs.Length; ++i)
            {
                Marshal.WriteIntPtr(certs, i * Aids.PtrSize, enc_certs[i].getCertificate());
            }
            Logger.LogEvent("AltaLia::EncryptData/C_EncryptData");
            // enc_certs.Length is passed as the recipient count, matching the slots written above.
            if (!Aids.getBool(C_EncryptData(source_data_, source.Length, certs, enc_certs.Length, penc_data, penc_data_size)))
            {
                Marshal.FreeHGlobal(source_data_);
                Marshal.FreeHGlobal(penc_data_size);
                Marshal.FreeHGlobal(penc_data);
                Aids.ThrowLastError("Не удалось зашифровать данные.");
            }
            var size = Marshal.ReadInt32(penc_data_size);
            var penc_data_ = Marshal.ReadIntPtr(penc_data);
            var ret = new byte[size];
            Marshal.Copy(penc_data_, ret, 0, size);
            Logger.LogEvent("AltaLia::EncryptData/Aids::C_FreePtr");
            Aids.C_FreePtr(penc_data_);
            Marshal.FreeHGlobal(source_data_);
            Marshal.FreeHGlobal(penc_data_size);
            Marshal.FreeHGlobal(penc_data);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// Расшифровать данные
        /// </summary>
        /// <param name="encrypted_data">Зашифрованные данные, определенные в закодированном в Base64</param>
        /// <param name="cert">Сертификат</param>
        /// <returns>
        /// Закодированные в Base64 расшифрованные данные
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public String DecryptData(String encrypted_data, Certificate cert)
        {
            // cert supplies the handle the library decrypts with; the output is the plaintext
            // bytes, re-encoded as Base64.
            Logger.LogEvent("AltaLia::DecryptData");
            var encrypted = Convert.FromBase64String(encrypted_data);
            var pdata = Marshal.AllocHGlobal(Aids.PtrSize);
            var pdata_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var encrypted_data_ = Marshal.AllocHGlobal(encrypted.Length);
            Marshal.Copy(encrypted, 0, encrypted_data_, encrypted.Length);
            Logger.LogEvent("AltaLia::DecryptData/C_DecryptData");
            // Same two-cell output pattern as the signing methods: a pointer to native plaintext
            // and its byte size.
            if (!Aids.getBool(C_DecryptData(encrypted_data_, encrypted.Length, cert.getCertificate(), pdata, pdata_size)))
            {
                Marshal.FreeHGlobal(encrypted_data_);
                Marshal.FreeHGlobal(pdata_size);
                Marshal.FreeHGlobal(pdata);
                Aids.ThrowLastError("Не удалось расшифровать данные.");
            }
            var size = Marshal.ReadInt32(pdata_size);
            var pdata_ = Marshal.ReadIntPtr(pdata);
            var ret = new byte[size];
            Marshal.Copy(pdata_, ret, 0, size);
            Logger.LogEvent("AltaLia::DecryptData/Aids::C_FreePtr");
            Aids.C_FreePtr(pdata_);
            Marshal.FreeHGlobal(encrypted_data_);
            Marshal.FreeHGlobal(pdata_size);
            Marshal.FreeHGlobal(pdata);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// Получить сертификат из отсоединённой подписи
        /// </summary>
        /// <param name="detached_sign_data">Отсоединённая подпись, закодированная в Base64</param>
        /// <returns>
        /// Объект Certificate
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public Certificate GetSignerCertificate(String detached_sign_data)
        {
            Logger.LogEvent("AltaLia::GetSignerCertificate");
            // The Certificate is created and registered first, so that the library can fill it
            // through its handle.
            var cert = NewCertificate();
            var detached_sign = Convert.FromBase64String(detached_sign_data);
            var pdetached_sign_data = Marshal.AllocHGlobal(detached_sign.Length);
            Marshal.Copy(detached_sign, 0, pdetached_sign_data, detached_sign.Length);
            Logger.LogEvent("AltaLia::GetSignerCertificate/C_GetSignerCertificate");
            var ok = Aids.getBool(C_GetSignerCertificate(pdetached_sign_data, detached_sign.Length, cert.getCertificate()));
            // The input copy is freed before ok is tested, so it is released on both outcomes.
            Marshal.FreeHGlobal(pdetached_sign_data);
            if (!ok)
            {
                Aids.ThrowLastError("Не удалось получить сертификат из отсоединённой подписи.");
            }
            return cert;
        }

        /// <summary>
        /// Вычислить хеш
        /// </summary>
        /// <param name="source_data">Исходные данные, определенные в закодированном в Base64</param>
        /// <returns>
        /// Закодированный в Base64 хеш
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public String HashData(String source_data)
        {
            // The hash algorithm is chosen inside the library; the result length is read from the
            // size cell, not assumed.
            Logger.LogEvent("AltaLia::HashData");
            var source = Convert.FromBase64String(source_data);
            var phashed_data = Marshal.AllocHGlobal(Aids.PtrSize);
            var phashed_data_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var source_data_ = Marshal.AllocHGlobal(source.Length);
            Marshal.Copy(source, 0, source_data_, source.Length);
            Logger.LogEvent("AltaLia::HashData/C_HashData");
            if (!Aids.getBool(C_HashData(source_data_, source.Length, phashed_data, phashed_data_size)))
            {
                Marshal.FreeHGlobal(source_data_);
                Marshal.FreeHGlobal(phashed_data_size);
                Marshal.FreeHGlobal(phashed_data);
                Aids.ThrowLastError("Не удалось вычислить хэш.");
            }
            var size = Marshal.ReadInt32(phashed_data_size);
            var hashed_data = Marshal.ReadIntPtr(phashed_data);
            var ret = new byte[size];
            Marshal.Copy(hashed_data, ret, 0, size);
            Logger.LogEvent("AltaLia::HashData/Aids::C_FreePtr");
            Aids.C_FreePtr(hashed_data);
            Marshal.FreeHGlobal(source_data_);
            Marshal.FreeHGlobal(phashed_data_size);
            Marshal.FreeHGlobal(phashed_data);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// Создать подпись под хешем
        /// </summary>
        /// <param name="hashed_data">Хеш исходных данных, определенный в закодированном в Base64 </param>
        /// <param name="cert">Сертификат</param>
        /// <returns>
        /// Подпись, закодированную в Base64
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public String CreateSignOnHash(String hashed_data, Certificate cert)
        {
            Logger.LogEvent("AltaLia::CreateSignOnHash");
            // csign_data holds the decoded hash bytes that are to be signed, not a signature.
            var csign_data = Convert.FromBase64String(hashed_data);
            var psign_data = Marshal.AllocHGlobal(Aids.PtrSize);
            var psign_data_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var csign_data_ = Marshal.AllocHGlobal(csign_data.Length);
            Marshal.Copy(csign_data, 0, csign_data_, csign_data.Length);
            Logger.LogEvent("AltaLia::CreateSignOnHash/C_CreateSignOnHash");
            if (!Aids.getBool(C_CreateSignOnHash(csign_data_, csign_data.Length, cert.getCertificate(), psign_data, psign_data_size)))
            {
                Marshal.FreeHGlobal(csign_data_);
                Marshal.FreeHGlobal(psign_data_size);
                Marshal.FreeHGlobal(psign_data);
                // The hint lookup uses the C_CreateSignOnHash key, whose error code differs from
                // the one used for the other two signing operations.
                Aids.ThrowLastError("Не удалось создать подпись под хэшем. " + GetPossibleErrorReason("C_CreateSignOnHash"));
            }
            var size = Marshal.ReadInt32(psign_data_size);
            var sign_data = Marshal.ReadIntPtr(psign_data);
            var ret = new byte[size];
            Marshal.Copy(sign_data, ret, 0, size);
            Logger.LogEvent("AltaLia::CreateSignOnHash/Aids::C_FreePtr");
            Aids.C_FreePtr(sign_data);
            Marshal.FreeHGlobal(csign_data_);
            Marshal.FreeHGlobal(psign_data_size);
            Marshal.FreeHGlobal(psign_data);

            // Like the other two signing methods, the signature is timestamped through
            // AddTSPToSign before it is returned.
            return Convert.ToBase64String(AddTSPToSign(ret));
        }

        /// <summary>
        /// Проверить отсоединённую подпись на основе хеша
        /// </summary>
        /// <param name="hashed_data">Хеш исходных данных, определенный в закодированном в Base64 </param>
        /// <param name="detached_sign_data">Отсоединённая подпись, закодированная в Base64</param>
        /// <returns>
        /// True - подпись корректна, False - подпись некорректна
        /// </returns>
        public Boolean DetachedSignIsValidByHash(String hashed_data, String detached_sign_data)
        {
            // Takes a Base64 hash, as produced by HashData, plus the detached signature; as with
            // the other checks, a failed check returns false.
            Logger.LogEvent("AltaLia::DetachedSignIsValidByHash");
            var hashed = Convert.FromBase64String(hashed_data);
            var detached_sign = Convert.FromBase64String(detached_sign_data);
            var pdetached_sign_data = Marshal.AllocHGlobal(detached_sign.Length);
            var hashed_data_ = Marshal.AllocHGlobal(hashed.Length);
            Marshal.Copy(hashed, 0, hashed_data_, hashed.Length);
            Marshal.Copy(detached_sign, 0, pdetached_sign_data, detached_sign.Length);
            Logger.LogEvent("AltaLia::DetachedSignIsValidByHash/C_DetachedSignIsValidByHash");
            var ret = Aids.getBool(C_DetachedSignIsValidByHash(hashed_data_, hashed.Length, pdetached_sign_data, detached_sign.Length));
            Marshal.FreeHGlobal(pdetached_sign_data);
            Marshal.FreeHGlobal(hashed_data_);
            return ret;
        }

        /// <summary>
        /// Подписать XML по ГОСТу
        /// </summary>
        /// <param name="xml_data_str">Входные XML-данные, определенные в закодированном в Base64</param>
        /// <param name="cert">Сертификат подписывающего</param>
        /// <returns>
        /// Закодированные в Base64 подписанные XML-данные
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public String SignXML(String xml_data_str, Certificate cert)
        {
            // Signs the decoded XML bytes and returns the signed XML document as Base64. No
            // timestamp is added and no licence hint is appended to failures.
            Logger.LogEvent("AltaLia::SignXML");
            var xml_data = Convert.FromBase64String(xml_data_str);
            var pxml_sign = Marshal.AllocHGlobal(Aids.PtrSize);
            var pxml_sign_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var xml_data_ = Marshal.AllocHGlobal(xml_data.Length);
            Marshal.Copy(xml_data, 0, xml_data_, xml_data.Length);
            Logger.LogEvent("AltaLia::SignXML/C_SignXML");
            if (!Aids.getBool(C_SignXML(xml_data_, xml_data.Length, cert.getCertificate(), pxml_sign, pxml_sign_size)))
            {
                Marshal.FreeHGlobal(xml_data_);
                Marshal.FreeHGlobal(pxml_sign_size);
                Marshal.FreeHGlobal(pxml_sign);
                Aids.ThrowLastError("Не удалось подписать XML-данные.");
            }
            var size = Marshal.ReadInt32(pxml_sign_size);
            var xml_sign = Marshal.ReadIntPtr(pxml_sign);
            var ret = new byte[size];
            Marshal.Copy(xml_sign, ret, 0, size);
            Logger.LogEvent("AltaLia::SignXML/Aids::C_FreePtr");
            Aids.C_FreePtr(xml_sign);
            Marshal.FreeHGlobal(xml_data_);
            Marshal.FreeHGlobal(pxml_sign_size);
            Marshal.FreeHGlobal(pxml_sign);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// Подписать XML по ГОСТу СМЭВ
        /// </summary>
        /// <param name="xml_data_str">Входные XML-данные, определенные в закодированном в Base64</param>
        /// <param name="cert">Сертификат подписывающего</param>
        /// <returns>
        /// Закодированные в Base64 подписанные XML-данные
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public String SignXMLFMS(String xml_data_str, Certificate cert)
        {
            // Marshalling identical to SignXML; only the native entry point C_SignXMLFMS differs,
            // and failures use the same message.
            Logger.LogEvent("AltaLia::SignXMLFMS");
            var xml_data = Convert.FromBase64String(xml_data_str);
            var pxml_sign = Marshal.AllocHGlobal(Aids.PtrSize);
            var pxml_sign_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var xml_data_ = Marshal.AllocHGlobal(xml_data.Length);
            Marshal.Copy(xml_data, 0, xml_data_, xml_data.Length);
            Logger.LogEvent("AltaLia::SignXMLFMS/C_SignXMLFMS");
            if (!Aids.getBool(C_SignXMLFMS(xml_data_, xml_data.Length, cert.getCertificate(), pxml_sign, pxml_sign_size)))
            {
                Marshal.FreeHGlobal(xml_data_);
                Marshal.FreeHGlobal(pxml_sign_size);
                Marshal.FreeHGlobal(pxml_sign);
                Aids.ThrowLastError("Не удалось подписать XML-данные.");
            }
            var size = Marshal.ReadInt32(pxml_sign_size);
            var xml_sign = Marshal.ReadIntPtr(pxml_sign);
            var ret = new byte[size];
            Marshal.Copy(xml_sign, ret, 0, size);
            Logger.LogEvent("AltaLia::SignXMLFMS/Aids::C_FreePtr");
            Aids.C_FreePtr(xml_sign);
            Marshal.FreeHGlobal(xml_data_);
            Marshal.FreeHGlobal(pxml_sign_size);
            Marshal.FreeHGlobal(pxml_sign);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// Зашифровать XML
        /// </summary>
        /// <param name="source_data">Входные данные, определенные в закодированном в Base64</param>
        /// <param name="enc_cert">Сертификаты получателей</param>
        /// <returns>
        /// Закодированные в Base64 зашифрованные XML-данные
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public String EncryptXML(String source_data, Certificate enc_cert)
        {
            // Takes a single recipient certificate, unlike EncryptData's array, and returns the
            // encrypted XML as Base64.
            Logger.LogEvent("AltaLia::EncryptXML");
            var source = Convert.FromBase64String(source_data);
            var penc_xml = Marshal.AllocHGlobal(Aids.PtrSize);
            var penc_xml_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var source_data_ = Marshal.AllocHGlobal(source.Length);
            Marshal.Copy(source, 0, source_data_, source.Length);
            Logger.LogEvent("AltaLia::EncryptXML/C_EncryptXML");
            if (!Aids.getBool(C_EncryptXML(source_data_, source.Length, enc_cert.getCertificate(), penc_xml, penc_xml_size)))
            {
                Marshal.FreeHGlobal(source_data_);
                Marshal.FreeHGlobal(penc_xml_size);
                Marshal.FreeHGlobal(penc_xml);
                Aids.ThrowLastError("Не удалось зашифровать данные.");
            }
            var size = Marshal.ReadInt32(penc_xml_size);
            var enc_xml = Marshal.ReadIntPtr(penc_xml);
            var ret = new byte[size];
            Marshal.Copy(enc_xml, ret, 0, size);
            Logger.LogEvent("AltaLia::EncryptXML/Aids::C_FreePtr");
            Aids.C_FreePtr(enc_xml);
            Marshal.FreeHGlobal(source_data_);
            Marshal.FreeHGlobal(penc_xml_size);
            Marshal.FreeHGlobal(penc_xml);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// Добавить комментарий в подписанное сообщение
        /// </summary>
        /// <param name="signed_str">Подписанное сообщение, определенное в закодированном в Base64</param>
        /// <param name="comment">Комментарий к подписи</param>
        /// <param name="cert_pos">Номер подписи(сертификата), начиная с 0, в подписанном сообщении</param>
        /// <returns>
        /// Закодированные в Base64 подписанные данные, содержащие комментарий
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public String AddCommentToDetachedSign(String signed_str, String comment, Int32 cert_pos)
        {
            // comment goes as UTF-16 with its code-unit length; cert_pos 0 targets the first
            // signer in the message.
            Logger.LogEvent("AltaLia::AddCommentToDetachedSign");
            var signed = Convert.FromBase64String(signed_str);
            var psigned_data_with_comment = Marshal.AllocHGlobal(Aids.PtrSize);
            var psigned_data_with_comment_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var signed_data = Marshal.AllocHGlobal(signed.Length);
            Marshal.Copy(signed, 0, signed_data, signed.Length);
            Logger.LogEvent("AltaLia::AddCommentToDetachedSign/C_AddCommentToDetachedSign");
            // On success the returned signature contains the comment and replaces the input; the
            // input buffer is freed separately.
            if (!Aids.getBool(C_AddCommentToDetachedSign(signed_data, signed.Length, comment, comment.Length, cert_pos, psigned_data_with_comment, psigned_data_with_comment_size)))
            {
                Marshal.FreeHGlobal(signed_data);
                Marshal.FreeHGlobal(psigned_data_with_comment_size);
                Marshal.FreeHGlobal(psigned_data_with_comment);
                Aids.ThrowLastError("Не удалось добавить комментарий в подписанное сообщение.");
            }
            var size = Marshal.ReadInt32(psigned_data_with_comment_size);
            var signed_data_ = Marshal.ReadIntPtr(psigned_data_with_comment);
            var ret = new byte[size];
            Marshal.Copy(signed_data_, ret, 0, size);
            Logger.LogEvent("AltaLia::AddCommentToDetachedSign/Aids::C_FreePtr");
            Aids.C_FreePtr(signed_data_);
            Marshal.FreeHGlobal(signed_data);
            Marshal.FreeHGlobal(psigned_data_with_comment_size);
            Marshal.FreeHGlobal(psigned_data_with_comment);
            return Convert.ToBase64String(ret);
        }

        /// <summary>
        /// Получить комментарий из подписанного сообщения
        /// </summary>
        /// <param name="signed_str">Подписанное сообщение, определенное в закодированном в Base64</param>
        /// <param name="cert_pos">Номер подписи(сертификата), начиная с 0, в подписанном сообщении</param>
        /// <returns>
        /// Комментарий к подписанному сообщению
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public String GetCommentFromSign(String signed_str, Int32 cert_pos)
        {
            // Only one out cell is needed because the native side returns a null-terminated string
            // rather than a buffer with a size.
            Logger.LogEvent("AltaLia::GetCommentFromSign");
            var signed = Convert.FromBase64String(signed_str);
            var signed_data = Marshal.AllocHGlobal(signed.Length);
            var pcomment = Marshal.AllocHGlobal(Aids.PtrSize);
            Marshal.Copy(signed, 0, signed_data, signed.Length);
            Logger.LogEvent("AltaLia::GetCommentFromSign/C_AddCommentToDetachedSign");
            if (!Aids.getBool(C_GetCommentFromSign(signed_data, signed.Length, cert_pos, pcomment)))
            {
                Marshal.FreeHGlobal(signed_data);
                Marshal.FreeHGlobal(pcomment);
                Aids.ThrowLastError("Не удалось получить комментарий из подписанного сообщения.");
            }
            var comment_ = Marshal.ReadIntPtr(pcomment);
            // PtrToStringUni reads up to the terminating null, so the comment text must not
            // contain embedded nulls.
            String comment = Marshal.PtrToStringUni(comment_);
            // The native string is released after it has been copied into comment.
            Aids.C_FreePtr(comment_);
            Marshal.FreeHGlobal(signed_data);
            Marshal.FreeHGlobal(pcomment);
            return comment;
        }

        /// <summary>
        /// Последняя ошибка
        /// </summary>
        /// <returns> Последняя ошибка
        /// </returns>
        public String LastErrorText()
        {
            Logger.LogEvent("AltaLia::LastErrorText");
            // Returns Aids.Global.LastErrorText unchanged; the method reads it and does not clear
            // it.
            return Aids.Global.LastErrorText;
        }

        /// <summary>
        /// Controls the managed Logger that receives this class's LogEvent calls.
        /// EnableCryptographyLogging separately turns on logging inside the native library.
        /// </summary>
        public void EnableLogging()
        {
            Logger.EnableLogging();
        }
        public void DisableLogging()
        {
            Logger.DisableLogging();
        }


        /// <summary>
        /// Включить логгирование криптографии
        /// </summary>
        /// <param name="file_path">Имя файла лога</param>
        /// <returns>
        /// True - логгирование криптографии успешно включено, False - логгирование криптографии выключено
        /// </returns>
        public Boolean EnableCryptographyLogging(String file_path = "")
        {
            // file_path defaults to "" and is then passed with length 0; the native status is
            // returned as the result.
            return Aids.getBool(C_EnableCryptographyLogging(file_path, file_path.Length));
        }

        /// <summary>
        /// Выключить логгирование криптографии
        /// </summary>
        public void DisableCryptographyLogging()
        {
            // The native status is not read, so this method reports nothing to the caller.
            C_DisableCryptographyLogging();
        }

        /// <summary>
        /// Список подключенных токенов Рутокен ЭЦП
        /// </summary>
        /// <returns>
        /// Массив подключенных токенов Рутокен ЭЦП
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public JsonObject[] ListRutokenECP()
        {
            // Unlike the other listing methods, a false native status raises no error: the loop is
            // skipped and an empty array is returned.
            var a = new List<JsonObject>();
            var rt_slots_list = Marshal.AllocHGlobal(Aids.PtrSize);
            var rt_names_list = Marshal.AllocHGlobal(Aids.PtrSize);
            var rt_list_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);            
            if (Aids.getBool(C_ListRutokenECP(rt_slots_list, rt_names_list, rt_list_size)))
            {
                // The count is shared by both native arrays, so it bounds reads from each.
                var size = Marshal.ReadInt32(rt_list_size);
                var rt_slots_list_ = Marshal.ReadIntPtr(rt_slots_list);
                var rt_names_list_ = Marshal.ReadIntPtr(rt_names_list);                
                for (var i = 0; i < size; i++)
                {
                    // Names are pointers read at stride Aids.PtrSize. Slot ids are Int32 values
                    // read at stride Aids.PtrSizeInt. The two arrays are parallel, so index i
                    // gives one token's slot and name.
                    var tokenName = Marshal.ReadIntPtr(rt_names_list_, i * Aids.PtrSize); 
                    var o = new JsonObject();
                    // For i = 1 the slot id is read at offset Aids.PtrSizeInt and the name pointer
                    // at offset Aids.PtrSize.
                    o.Add("slot_id", Marshal.ReadInt32(rt_slots_list_, i * Aids.PtrSizeInt));
                    o.Add("token_name", Marshal.PtrToStringUni(tokenName));
                    a.Add(o);
                }
            }
            // Only the three cells are freed here; the arrays they point to are not passed to any
            // free call in this method.
            Marshal.FreeHGlobal(rt_slots_list);
            Marshal.FreeHGlobal(rt_names_list);
            Marshal.FreeHGlobal(rt_list_size);
            return a.ToArray();
        }

        /// <summary>
        /// Сменить пин-код на подключенном токене Рутокен ЭЦП
        /// </summary>
        /// <param name="slot_id">Номер слота</param>
        /// <param name="old_pin">Старый пин-код</param>
        /// <param name="new_pin">Новый пин-код</param>
        /// <param name="admin">
        /// True - сменить админский пин-код (может потребоваться, если на девайсе
        /// неправильный пин и нужно его установить заново), 
        /// False - сменить пользовательский пин-код
        /// </param>
        /// <returns>
        /// True - пин-код успешно сменен, False - пин-код не сменен
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public Boolean ChangeRutokenECPPin(Int32 slot_id, String old_pin, String new_pin, Boolean admin)
        {
            // Convert.ToInt32 maps admin true to 1 and false to 0. The only return statement
            // yields true; a false native status goes to Aids.ThrowLastError.
            if (!Aids.getBool(C_ChangeRutokenECPPin(slot_id, old_pin, old_pin.Length, new_pin, new_pin.Length, Convert.ToInt32(admin))))
            {
                Aids.ThrowLastError("Не удалось сменить пин-код для Рутокен ЭЦП.");
            }
            return true;
        }

        /// <summary>
        /// Сменить название на подключенном токене Рутокен ЭЦП
        /// </summary>
        /// <param name="slot_id">Номер слота</param>
        /// <param name="pin">Пин-код</param>
        /// <param name="name">Новое название (максимум 32 символа)</param>
        /// <returns>
        /// True - название успешно сменено, False - название не сменено
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        public Boolean ChangeRutokenECPName(Int32 slot_id, String pin, String name)
        {
            // pin and name go as UTF-16 with their code-unit lengths; as with the PIN change, the
            // only return statement yields true.
            if (!Aids.getBool(C_ChangeRutokenECPName(slot_id, pin, pin.Length, name, name.Length)))
            {
                Aids.ThrowLastError("Не удалось сменить название для Рутокен ЭЦП.");
            }
            return true;
        }

        /// <summary>
        /// Deletes the partly installed file and returns false, so that each failure in InstallCSP
        /// can exit with a single return statement.
        /// </summary>
        private Boolean ExitOnError(String file)
        {
            Aids.DeleteFile(file);
            return false;
        }

        /// <summary>
        /// Установка криптопровайдера
        /// </summary>
        /// <param name="url">Адрес установщика криптопровайдера</param>
        /// <param name="param">Параметр запуска установщика криптопровайдера</param>
        /// <returns>
        /// True - СКЗИ установлено успешно, False - установка завершилась ошибкой
        /// </returns>
        /// <exception cref="PluginException">При ошибке будет сгенерировано исключение 
        /// <see cref="PluginException"/>
        /// </exception>
        [Lib.BringToTop(Duration = 2)]
        public Boolean InstallCSP(String url, String param)
        {
            Logger.LogEvent("AltaLia::InstallCSP");
            // The installer is written under a fixed name inside Aids.DllPath.
            var file = Path.Combine(Aids.DllPath, "CSPSetup.exe");
            Logger.LogEvent("AltaLia::InstallCSP/Aids::DownloadFile");
            // A failed download or a failed run both delete the file through ExitOnError and
            // return false instead of raising an error.
            if (!Aids.DownloadFile(url, file))
            {
                return ExitOnError(file);
            }
            Logger.LogEvent("AltaLia::InstallCSP/Aids::ExecProcess");
            if (!Aids.ExecProcess(file, param))
            {
                return ExitOnError(file);
            }
            Logger.LogEvent("AltaLia::InstallCSP/Aids::DeleteFile");
            // On success the installer file is also deleted before returning true.
            Aids.DeleteFile(file);
            return true;
        }

        /// <summary>
        /// Timestamps a signature in three phases: the library builds timestamp requests from the
        /// signature, each request is POSTed to tspService, and the responses are handed back with
        /// the original requests to C_AddTSPAttributes, which returns the new signature bytes that
        /// replace the input.
        /// </summary>
        private byte[] AddTSPToSign(byte[] sign_data)
        {
            Logger.LogEvent("AltaLia::AddTSPToSign");
            // Three out cells for С_CreateTSPRequests: the pointer to the request pointer array,
            // the request count, and the pointer to the size array.
            var tsp_requests = Marshal.AllocHGlobal(Aids.PtrSize);
            var tsp_requests_cnt = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            var tsp_requests_sizes = Marshal.AllocHGlobal(Aids.PtrSize);
            // Unmanaged copy of the signature, used by both native calls in this method.
            var signed_data = Marshal.AllocHGlobal(sign_data.Length);
            Marshal.Copy(sign_data, 0, signed_data, sign_data.Length);
            Logger.LogEvent("AltaLia::AddTSPToSign/С_CreateTSPRequests");
            if (!Aids.getBool(С_CreateTSPRequests(signed_data, sign_data.Length, tsp_requests, tsp_requests_cnt, tsp_requests_sizes)))
            {
                Marshal.FreeHGlobal(signed_data);                
                Marshal.FreeHGlobal(tsp_requests_sizes);
                Marshal.FreeHGlobal(tsp_requests_cnt);
                Marshal.FreeHGlobal(tsp_requests);
                Aids.ThrowLastError("Не удалось создать запрос на штамп времени.");
            }
            // reqs_cnt bounds every loop below; with 0 requests no POST is sent and
            // C_AddTSPAttributes receives empty arrays and a count of 0.
            var reqs_cnt = Marshal.ReadInt32(tsp_requests_cnt);
            var reqs_sizes = new Int32[reqs_cnt];
            var sizes = Marshal.ReadIntPtr(tsp_requests_sizes);
            var pp_tsp_requests = Marshal.ReadIntPtr(tsp_requests);
            var tsp_requests_ = new byte[reqs_cnt][];
            for (Int32 i = 0; i < reqs_cnt; ++i)
            {
                // Request sizes are Int32 values read at stride Aids.PtrSizeInt, while request
                // pointers are read at stride Aids.PtrSize.
                reqs_sizes[i] = Marshal.ReadInt32(sizes, i * Aids.PtrSizeInt);
                var p_tsp_requests = Marshal.ReadIntPtr(pp_tsp_requests, i * Aids.PtrSize);
                tsp_requests_[i] = new byte[reqs_sizes[i]];
                // Requests are copied to managed arrays because Aids.SendPOSTRequest takes a
                // byte[] body.
                Marshal.Copy(p_tsp_requests, tsp_requests_[i], 0, reqs_sizes[i]);
            }
            Int32 responses_sum_size = 0;
            byte[][] tsp_responses = new byte[reqs_cnt][];
            for (int i = 0; i < reqs_cnt; ++i)
            {
                Logger.LogEvent("AltaLia::AddTSPToSign/Aids::SendPOSTRequest");
                // Requests are sent one at a time in index order with content type
                // application/timestamp-query. The first failed send raises PluginException with a
                // network hint, so later requests are not sent and no partial result is returned.
                if (!Aids.SendPOSTRequest(tsp_requests_[i], tspService, "application/timestamp-query", out tsp_responses[i]))
                {
                    Marshal.FreeHGlobal(signed_data);
                    Marshal.FreeHGlobal(tsp_requests_sizes);
                    Marshal.FreeHGlobal(tsp_requests_cnt);
                    Marshal.FreeHGlobal(tsp_requests);
                    throw new PluginException("Не удалось отправить запрос на штамп времени. Проверьте настройки соединения плагина с сетью.", "");
                }
                responses_sum_size += tsp_responses[i].Length;
            }
            // Response lengths, kept as a separate array so that they can be copied into unmanaged
            // memory in one step.
            Int32[] aux_payload_sizes = new Int32[reqs_cnt];
            for (int i = 0; i != tsp_responses.Length; ++i)
            {
                aux_payload_sizes[i] = tsp_responses[i].Length;
            }
            // Native array of response pointers, one per request, plus a parallel block for their
            // lengths.
            IntPtr p_tsp_responses = Marshal.AllocHGlobal(tsp_responses.Length * Aids.PtrSize);
            IntPtr p_tsp_response_sizes = Marshal.AllocHGlobal(Aids.PtrSizeInt * reqs_cnt);
            var auxPayloads = new IntPtr[reqs_cnt];
            for (int i = 0; i != reqs_cnt; ++i)
            {
                // Each response gets its own unmanaged block. For two responses of 1,200 and 1,350
                // bytes, auxPayloads holds two pointers and aux_payload_sizes holds {1200, 1350}.
                auxPayloads[i] = Marshal.AllocHGlobal(tsp_responses[i].Length);
                Marshal.Copy(tsp_responses[i], 0, auxPayloads[i], tsp_responses[i].Length);
            }
            // Marshal.Copy with an IntPtr[] writes the block addresses into p_tsp_responses; with
            // an int[] it writes the lengths as consecutive 4-byte integers.
            Marshal.Copy(auxPayloads, 0, p_tsp_responses, auxPayloads.Length);
            Marshal.Copy(aux_payload_sizes, 0, p_tsp_response_sizes, reqs_cnt);
            var psigned_data_w_tsp = Marshal.AllocHGlobal(Aids.PtrSize);
            var psigned_data_w_tsp_size = Marshal.AllocHGlobal(Aids.PtrSizeInt);
            Logger.LogEvent("AltaLia::AddTSPToSign/C_AddTSPAttributes");
            // Requests are passed back as the native arrays from С_CreateTSPRequests
            // (pp_tsp_requests and sizes), so the i-th response lines up with the i-th request the
            // library created.
            if (!Aids.getBool(C_AddTSPAttributes(signed_data, sign_data.Length, reqs_cnt, pp_tsp_requests, sizes, p_tsp_responses, p_tsp_response_sizes, psigned_data_w_tsp, psigned_data_w_tsp_size)))
            {
                Marshal.FreeHGlobal(psigned_data_w_tsp_size);
                Marshal.FreeHGlobal(psigned_data_w_tsp);
                Marshal.FreeHGlobal(p_tsp_response_sizes);
                Marshal.FreeHGlobal(p_tsp_responses);
                Marshal.FreeHGlobal(signed_data);
                Marshal.FreeHGlobal(tsp_requests_sizes);
                Marshal.FreeHGlobal(tsp_requests_cnt);
                Marshal.FreeHGlobal(tsp_requests);
                Aids.ThrowLastError("Не удалось добавить метку времени в подпись.");
            }
            // Same read-copy-free sequence as the signing methods: size, then pointer, then a
            // managed copy before the native buffer is released.
            var size = Marshal.ReadInt32(psigned_data_w_tsp_size);
            var signed_data_w_tsp = Marshal.ReadIntPtr(psigned_data_w_tsp);
            var ret = new byte[size];
            Marshal.Copy(signed_data_w_tsp, ret, 0, size);
            Logger.LogEvent("AltaLia::AddTSPToSign/Aids::C_FreePtr");
            Aids.C_FreePtr(signed_data_w_tsp);
            Marshal.FreeHGlobal(psigned_data_w_tsp_size);
            Marshal.FreeHGlobal(psigned_data_w_tsp);
            Marshal.FreeHGlobal(p_tsp_response_sizes);
            Marshal.FreeHGlobal(p_tsp_responses);
            Marshal.FreeHGlobal(signed_data);
            Marshal.FreeHGlobal(tsp_requests_sizes);
            Marshal.FreeHGlobal(tsp_requests_cnt);
            Marshal.FreeHGlobal(tsp_requests);
            return ret;
        }


        /// <summary>
        /// Maps a pair of native function name and error-code text to a hint appended to the error
        /// message; all three entries carry the same crypto-provider licence hint.
        /// </summary>
        private static Dictionary<Aids.Pair<String, String>, String> PossibleReasons = new Dictionary<Aids.Pair<String, String>, String>() 
        {
            { 
                new Aids.Pair<String, String>("C_CreateSignOnHash", "0x57"),
                "Проверьте наличие лицензии криптопровайдера."
            },
            {
                new Aids.Pair<String, String>("C_CreateDetachedSign", "0x65B"),
                "Проверьте наличие лицензии криптопровайдера."
            },
            {
                new Aids.Pair<String, String>("C_CreateAttachedSign", "0x65B"),
                "Проверьте наличие лицензии криптопровайдера."
            }
        };

        /// <summary>
        /// Scans the keys and returns the first hint whose operation equals the argument exactly
        /// and whose code text occurs in Aids.CryptoLastErrorText(), otherwise "". Contains is an
        /// ordinal, case-sensitive match. Example: "C_CreateAttachedSign" with error text
        /// containing "0x65B" returns the licence hint; "C_HashData" never matches.
        /// </summary>
        private String GetPossibleErrorReason(String operation)
        {
            String ret = Aids.CryptoLastErrorText();
            foreach (var pair in PossibleReasons.Keys)
            {
                if (pair.First == operation && ret.Contains(pair.Second))
                {
                    // The matched key is used to index the dictionary, which returns that key's
                    // hint.
                    return PossibleReasons[pair];
                }
            }
            return "";
        }

    }
}
