/*
 * Wraps a native certificate request handle in a managed class. The constructor asks the native
 * library to create the handle and the finalizer frees it; every other method passes mCertReq to a
 * matching native function. Text attributes leave through getters that copy a native UTF-16 string
 * and release it with Aids.C_FreePtr, and enter through setters that pass the string with its
 * character count. Load takes base64 input, Store gives base64 output, and Parse gathers every
 * attribute getter plus the encoded request into one JSON object. Native results arrive as IntPtr
 * and become bool through Aids.getBool.
 */
using System;
using System.Runtime.InteropServices;
using Json;

namespace Plugin
{
	public class CertificateRequest : ISBISObject
	{
		/// <summary>
		/// Opaque native handle created in the constructor and released only in the finalizer.
		/// Every native call in the class shares it, and getCertificateRequest exposes it raw.
		/// </summary>
		private IntPtr mCertReq;

		/// <summary>
		/// Every import takes the handle first. Getters return a pointer to a native string.
		/// Setters and the Add calls take a UTF-16 string plus its length and return an IntPtr that
		/// is read as bool.
		/// </summary>
		[DllImport("torvovia-crypto-c.dll")]
		private static extern void CertificateRequest_Init(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern void CertificateRequest_Free(IntPtr obj);

		/// <summary>
		/// The raw request bytes go across as an array, with an explicit byte count alongside.
		/// </summary>
		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_Load(IntPtr obj, [MarshalAs(UnmanagedType.LPArray)] byte[] data, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_IsLoaded(IntPtr obj);

		/// <summary>
		/// The library writes a data pointer and a size into the two slots the caller allocates.
		/// </summary>
		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_Store(IntPtr obj, IntPtr req_data, IntPtr req_data_size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_Subject(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_CommonName(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetCommonName(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SurName(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetSurName(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_GivenName(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetGivenName(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_Title(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetTitle(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_OrganizationName(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetOrganizationName(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_OrganizationalUnitName(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetOrganizationalUnitName(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_INN(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetINN(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_UnstructuredName(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetUnstructuredName(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_FSSRegNum(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetFSSRegNum(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_FSSSubdivCode(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetFSSSubdivCode(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_CountryName(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetCountryName(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_StateOrProvinceName(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetStateOrProvinceName(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_LocalityName(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetLocalityName(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_StreetAddress(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetStreetAddress(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_EMail(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetEMail(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SNILS(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetSNILS(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_OGRNIP(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetOGRNIP(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_OGRN(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetOGRN(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		/// <summary>
		/// Writes a pointer to an array of string pointers, and its element count, into the two
		/// slots supplied.
		/// </summary>
		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_GetPolicies(IntPtr obj, IntPtr policies, IntPtr policies_size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_AddPolicy(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_GetEnhancedKeyUsage(IntPtr obj, IntPtr enhanced_key_usage, IntPtr enhanced_key_usage_size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_AddEnhancedKeyUsage(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String val, int size);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetDuration(IntPtr obj, Int32 duration);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetExportable(IntPtr obj, bool exportable);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SubjectKeyID(IntPtr obj);

		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_PublicKeyValue(IntPtr obj);

		/// <summary>
		/// Sets the distinguished name, key usage, policy and extension text in one native call.
		/// Each string is followed by its character count, and the exportable flag comes last.
		/// </summary>
		[DllImport("torvovia-crypto-c.dll")]
		private static extern IntPtr CertificateRequest_SetAllAttributes(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] String distinquished_name, int distinquished_name_size,
			[MarshalAs(UnmanagedType.LPWStr)] String eku_str, int eku_str_size,
			[MarshalAs(UnmanagedType.LPWStr)] String policies_str, int policies_str_size,
			[MarshalAs(UnmanagedType.LPWStr)] String extensions_str, int extensions_str_size, bool exportable);

		/// <summary>
		/// The handle stays owned by this object and is freed when the object is finalized, so the
		/// object must stay reachable for as long as the returned pointer is used.
		/// </summary>
		public IntPtr getCertificateRequest()
		{
			return mCertReq;
		}

		public CertificateRequest()
		{
			Logger.LogEvent("CertificateRequest::CertificateRequest");

			// Init writes the new handle through a pointer, so a pointer-sized unmanaged slot
			// serves as its out parameter. The handle is read back into mCertReq, and then only
			// the slot is freed, not the handle it held.
			IntPtr obj = Marshal.AllocHGlobal(Aids.PtrSize);
			Logger.LogEvent("CertificateRequest::CertificateRequest/CertificateRequest_Init");
			CertificateRequest_Init(obj);

			mCertReq = Marshal.ReadIntPtr(obj);
			Marshal.FreeHGlobal(obj);
		}

		/// <summary>
		/// Runs on the garbage collector's finalizer thread. It is the only place the handle is
		/// released, so the native object lives until this wrapper is collected.
		/// </summary>
		~CertificateRequest()
		{
			Logger.LogEvent("CertificateRequest::~CertificateRequest/CertificateRequest_Free");
			CertificateRequest_Free(mCertReq);
		}

		/// <summary>
		/// Builds a JSON snapshot by calling each getter in turn, each with its own native call. A
		/// value the library cannot supply shows up as whatever that getter returns: null from a
		/// string getter given a null pointer, or an empty string from Store.
		/// </summary>
		public JsonObject Parse()
		{
			Logger.LogEvent("CertificateRequest::Parse");
			var root = new Json.JsonObject();

			root.Add("Subject", Subject());
			// Data holds the base64 form of the stored request, or an empty string when the native
			// Store call fails.
			root.Add("Data", Store());
			root.Add("CommonName", CommonName());
			root.Add("SurName", SurName());
			root.Add("GivenName", GivenName());
			root.Add("Title", Title());
			root.Add("OrganizationName", OrganizationName());
			root.Add("OrganizationalUnitName", OrganizationalUnitName());
			root.Add("INN", INN());
			root.Add("OGRN", OGRN());
			root.Add("OGRNIP", OGRNIP());
			root.Add("SNILS", SNILS());
			root.Add("FSSRegNum", FSSRegNum());
			root.Add("FSSSubdivCode", FSSSubdivCode());
			root.Add("UnstructuredName", UnstructuredName());
			root.Add("CountryName", CountryName());
			root.Add("StateOrProvinceName", StateOrProvinceName());
			root.Add("LocalityName", LocalityName());
			root.Add("StreetAddress", StreetAddress());
			root.Add("EMail", EMail());
			root.Add("SubjectKeyID", SubjectKeyID());
			root.Add("PublicKeyValue", PublicKeyValue());

			// Both lists are copied item by item into JSON arrays. If the native call fails, an
			// empty array is added, because the getters return a zero-length array in that case.
			var enhanced_key_usage = new Json.JsonArray();
			foreach (var item in GetEnhancedKeyUsage())
				enhanced_key_usage.Add(item);
			root.Add("EnhancedKeyUsage", enhanced_key_usage);

			var certificate_policies = new Json.JsonArray();
			foreach (var item in GetPolicies())
				certificate_policies.Add(item);
			root.Add("Policies", certificate_policies);

			return root;
		}

		/// <summary>
		/// The base64 text is decoded before anything reaches native code. Text that is not valid
		/// base64 throws FormatException here, and a null argument throws ArgumentNullException.
		/// </summary>
		public bool Load(String cert_req_data)
		{
			Logger.LogEvent("CertificateRequest::Load");

			byte[] data = Convert.FromBase64String(cert_req_data);

			Logger.LogEvent("CertificateRequest::Load/CertificateRequest_Load");
			// The size comes from the decoded array. For example, 12 base64 characters without
			// padding decode to 9 bytes, so 9 is passed.
			return Aids.getBool(CertificateRequest_Load(mCertReq, data, data.Length));
		}

		public bool IsLoaded()
		{
			Logger.LogEvent("CertificateRequest::IsLoaded/CertificateRequest_IsLoaded");
			return Aids.getBool(CertificateRequest_IsLoaded(mCertReq));
		}

		/// <summary>
		/// Two unmanaged out slots are allocated: one pointer-sized slot for the data address and
		/// one of Aids.PtrSizeInt bytes for the length. If the native call fails, both slots are
		/// freed and an empty string is returned.
		/// </summary>
		public String Store()
		{
			Logger.LogEvent("CertificateRequest::Store");
			IntPtr data_obj = Marshal.AllocHGlobal(Aids.PtrSize);
			IntPtr data_size_obj = Marshal.AllocHGlobal(Aids.PtrSizeInt);

			Logger.LogEvent("CertificateRequest::Store/CertificateRequest_Store");
			if (!Aids.getBool(CertificateRequest_Store(mCertReq, data_obj, data_size_obj)))
			{
				Marshal.FreeHGlobal(data_size_obj);
				Marshal.FreeHGlobal(data_obj);
				return "";
			}

			// The length is read as a 32-bit integer. For example, a reported size of 300 gives a
			// 300-byte array and a 400-character base64 result.
			Int32 data_size = Marshal.ReadInt32(data_size_obj);
			IntPtr data = Marshal.ReadIntPtr(data_obj);
			byte[] array = new byte[data_size];
			// The bytes must be copied before the next step passes data to Aids.C_FreeArray,
			// because the pointer is no longer read after that.
			Marshal.Copy(data, array, 0, data_size);

			Aids.C_FreeArray(data);
			Marshal.FreeHGlobal(data_size_obj);
			Marshal.FreeHGlobal(data_obj);
			return Convert.ToBase64String(array);
		}

		/// <summary>
		/// Every string getter follows this pattern. The native pointer is copied as a UTF-16
		/// string read up to its terminating null, then released through Aids.C_FreePtr. A null
		/// pointer yields null, because PtrToStringUni returns null for IntPtr.Zero.
		/// </summary>
		public String Subject()
		{
			IntPtr obj = CertificateRequest_Subject(mCertReq);
			// The copy comes before the release, so the managed string does not depend on the
			// native memory.
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public String CommonName()
		{
			IntPtr obj = CertificateRequest_CommonName(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		/// <summary>
		/// Every setter follows this pattern. The string is marshalled as UTF-16, and its Length is
		/// passed as a count of UTF-16 code units, not bytes; a 5-character value passes 5. A null
		/// argument throws NullReferenceException on Length before any native call.
		/// </summary>
		public bool SetCommonName(String common_name)
		{
			return Aids.getBool(CertificateRequest_SetCommonName(mCertReq, common_name, common_name.Length));
		}

		public String SurName()
		{
			IntPtr obj = CertificateRequest_SurName(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetSurName(String sur_name)
		{
			return Aids.getBool(CertificateRequest_SetSurName(mCertReq, sur_name, sur_name.Length));
		}

		public String GivenName()
		{
			IntPtr obj = CertificateRequest_GivenName(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetGivenName(String given_name)
		{
			return Aids.getBool(CertificateRequest_SetGivenName(mCertReq, given_name, given_name.Length));
		}

		public String Title()
		{
			IntPtr obj = CertificateRequest_Title(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetTitle(String title)
		{
			return Aids.getBool(CertificateRequest_SetTitle(mCertReq, title, title.Length));
		}

		public String OrganizationName()
		{
			IntPtr obj = CertificateRequest_OrganizationName(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetOrganizationName(String organization_name)
		{
			return Aids.getBool(CertificateRequest_SetOrganizationName(mCertReq, organization_name, organization_name.Length));
		}

		/// <summary>
		/// Private, unlike the other getters. Parse is its only caller here.
		/// </summary>
		private String OrganizationalUnitName()
		{
			IntPtr obj = CertificateRequest_OrganizationalUnitName(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetOrganizationalUnitName(String organizational_unit_name)
		{
			return Aids.getBool(CertificateRequest_SetOrganizationalUnitName(mCertReq, organizational_unit_name, organizational_unit_name.Length));
		}

		public String INN()
		{
			IntPtr obj = CertificateRequest_INN(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetINN(String inn)
		{
			return Aids.getBool(CertificateRequest_SetINN(mCertReq, inn, inn.Length));
		}

		public String UnstructuredName()
		{
			IntPtr obj = CertificateRequest_UnstructuredName(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetUnstructuredName(String unstructured_name)
		{
			return Aids.getBool(CertificateRequest_SetUnstructuredName(mCertReq, unstructured_name, unstructured_name.Length));
		}

		public String FSSRegNum()
		{
			IntPtr obj = CertificateRequest_FSSRegNum(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetFSSRegNum(String fss_reg_num)
		{
			return Aids.getBool(CertificateRequest_SetFSSRegNum(mCertReq, fss_reg_num, fss_reg_num.Length));
		}

		public String FSSSubdivCode()
		{
			IntPtr obj = CertificateRequest_FSSSubdivCode(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetFSSSubdivCode(String fss_subdiv_code)
		{
			return Aids.getBool(CertificateRequest_SetFSSSubdivCode(mCertReq, fss_subdiv_code, fss_subdiv_code.Length));
		}

		public String CountryName()
		{
			IntPtr obj = CertificateRequest_CountryName(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetCountryName(String country_name)
		{
			return Aids.getBool(CertificateRequest_SetCountryName(mCertReq, country_name, country_name.Length));
		}

		public String StateOrProvinceName()
		{
			IntPtr obj = CertificateRequest_StateOrProvinceName(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetStateOrProvinceName(String state_name)
		{
			return Aids.getBool(CertificateRequest_SetStateOrProvinceName(mCertReq, state_name, state_name.Length));
		}

		public String LocalityName()
		{
			IntPtr obj = CertificateRequest_LocalityName(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetLocalityName(String locality_name)
		{
			return Aids.getBool(CertificateRequest_SetLocalityName(mCertReq, locality_name, locality_name.Length));
		}

		public String StreetAddress()
		{
			IntPtr obj = CertificateRequest_StreetAddress(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetStreetAddress(String street_address)
		{
			return Aids.getBool(CertificateRequest_SetStreetAddress(mCertReq, street_address, street_address.Length));
		}

		public String EMail()
		{
			IntPtr obj = CertificateRequest_EMail(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetEMail(String email)
		{
			return Aids.getBool(CertificateRequest_SetEMail(mCertReq, email, email.Length));
		}

		public String SNILS()
		{
			IntPtr obj = CertificateRequest_SNILS(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetSNILS(String snils)
		{
			return Aids.getBool(CertificateRequest_SetSNILS(mCertReq, snils, snils.Length));
		}

		public String OGRNIP()
		{
			IntPtr obj = CertificateRequest_OGRNIP(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetOGRNIP(String ogrnip)
		{
			return Aids.getBool(CertificateRequest_SetOGRNIP(mCertReq, ogrnip, ogrnip.Length));
		}

		public String OGRN()
		{
			IntPtr obj = CertificateRequest_OGRN(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		public bool SetOGRN(String ogrn)
		{
			return Aids.getBool(CertificateRequest_SetOGRN(mCertReq, ogrn, ogrn.Length));
		}

		/// <summary>
		/// Takes one value per call, in the same string-plus-length form as the setters.
		/// </summary>
		public bool AddPolicy(String policy_value)
		{
			return Aids.getBool(CertificateRequest_AddPolicy(mCertReq, policy_value, policy_value.Length));
		}

		/// <summary>
		/// Starts with a zero-length array, so a failed native call returns an empty array rather
		/// than null, and both slots are freed before returning.
		/// </summary>
		public String[] GetPolicies()
		{
			var result = new string[0];

			var policies_obj = Marshal.AllocHGlobal(Aids.PtrSize);
			var policies_size_obj = Marshal.AllocHGlobal(Aids.PtrSizeInt);

			if (!Aids.getBool(CertificateRequest_GetPolicies(mCertReq, policies_obj, policies_size_obj)))
			{
				Marshal.FreeHGlobal(policies_size_obj);
				Marshal.FreeHGlobal(policies_obj);
				return result;
			}

			// The element count is read as a 32-bit integer and sizes the result array exactly.
			var count = Marshal.ReadInt32(policies_size_obj);
			result = new string[count];

			var policies = Marshal.ReadIntPtr(policies_obj);
			for (int i = 0; i < count; i++)
			{
				// Entries sit one pointer apart. With 8-byte pointers, for example, entry i = 2 is
				// read at offset 16.
				var policy_ptr = Marshal.ReadIntPtr(policies, i * Aids.PtrSize);
				result[i] = Marshal.PtrToStringUni(policy_ptr);
			}

			// Released through Aids.C_FreeArrayArray with the count, only after the loop has
			// copied every string it points to.
			Aids.C_FreeArrayArray(policies, count);

			Marshal.FreeHGlobal(policies_size_obj);
			Marshal.FreeHGlobal(policies_obj);

			return result;
		}

		public bool AddEnhancedKeyUsage(String enh_key_usage_oid)
		{
			return Aids.getBool(CertificateRequest_AddEnhancedKeyUsage(mCertReq, enh_key_usage_oid, enh_key_usage_oid.Length));
		}

		/// <summary>
		/// Follows the same steps as GetPolicies, using the key usage slots. The locals named
		/// policies and policy_ptr hold key usage entries here.
		/// </summary>
		public String[] GetEnhancedKeyUsage()
		{
			var result = new string[0];

			var eku_obj = Marshal.AllocHGlobal(Aids.PtrSize);
			var eku_size_obj = Marshal.AllocHGlobal(Aids.PtrSizeInt);

			if (!Aids.getBool(CertificateRequest_GetEnhancedKeyUsage(mCertReq, eku_obj, eku_size_obj)))
			{
				Marshal.FreeHGlobal(eku_size_obj);
				Marshal.FreeHGlobal(eku_obj);
				return result;
			}

			// An empty list and a failed call both end in a zero-length array, so callers cannot
			// tell them apart.
			var count = Marshal.ReadInt32(eku_size_obj);
			result = new string[count];

			var policies = Marshal.ReadIntPtr(eku_obj);
			for (int i = 0; i < count; i++)
			{
				var policy_ptr = Marshal.ReadIntPtr(policies, i * Aids.PtrSize);
				result[i] = Marshal.PtrToStringUni(policy_ptr);
			}

			// Released only after every entry has been copied into result.
			Aids.C_FreeArrayArray(policies, count);

			Marshal.FreeHGlobal(eku_size_obj);
			Marshal.FreeHGlobal(eku_obj);

			return result;
		}

		/// <summary>
		/// The integer goes to the library unchanged; no range check is made here.
		/// </summary>
		public bool SetDuration(int duration)
		{
			return Aids.getBool(CertificateRequest_SetDuration(mCertReq, duration));
		}

		/// <summary>
		/// The flag is marshalled directly; the result is read as bool like the setters.
		/// </summary>
		public bool SetExportable(bool exportable)
		{
			return Aids.getBool(CertificateRequest_SetExportable(mCertReq, exportable));
		}

		/// <summary>
		/// Same copy-then-release pattern as the other string getters; Parse stores the text under
		/// SubjectKeyID.
		/// </summary>
		public String SubjectKeyID()
		{
			IntPtr obj = CertificateRequest_SubjectKeyID(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		/// <summary>
		/// Same pattern again; Parse stores the text under PublicKeyValue.
		/// </summary>
		public String PublicKeyValue()
		{
			IntPtr obj = CertificateRequest_PublicKeyValue(mCertReq);
			String val = Marshal.PtrToStringUni(obj);
			Aids.C_FreePtr(obj);
			return val;
		}

		/// <summary>
		/// The single setters report failure by returning false, but this method throws through
		/// Aids.ThrowLastError with the fixed message. All four strings must be non-null, because
		/// each one's Length is read while the call's arguments are built.
		/// </summary>
		public void SetAllAttributes(String distinquished_name, String eku_str, String policies_str, String extensions_str, bool exportable)
		{
			Logger.LogEvent("CertificateRequest::SetAllAttributes/CertificateRequest_SetAllAttributes");
			if (!Aids.getBool(CertificateRequest_SetAllAttributes(mCertReq,
							distinquished_name, distinquished_name.Length,
							eku_str, eku_str.Length,
							policies_str, policies_str.Length,
							extensions_str, extensions_str.Length, exportable)))
			{
				Aids.ThrowLastError("Не удалось установить данные в запрос сертификата.");
			}
		}
	}
}
