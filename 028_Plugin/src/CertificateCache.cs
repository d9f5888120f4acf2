/*
 * Keeps parsed certificate JSON objects keyed by an id string. Add stores only the first object
 * given for an id and ignores later ones. Find reports whether an id is present and, if so, hands
 * back the Aids.copyJsonObject result.
 */
using System;
using System.Collections.Generic;
using Json;

namespace Plugin
{
	class CertificateCache
	{
		private Dictionary<String, JsonObject> mCache;

		public CertificateCache()
		{
			mCache = new Dictionary<string, JsonObject>();
		}

		~CertificateCache()
		{
		}

		public bool Find(String id, ref JsonObject parsedCert)
		{
			Logger.LogEvent("CertificateCache::Find/Dictionary::ContainsKey");
			if (!mCache.ContainsKey(id))
				return false;

			Logger.LogEvent("CertificateCache::Find/Aids::copyJsonObject");
			parsedCert = Aids.copyJsonObject(mCache[id]);
			return true;
		}

		public bool Add(String id, JsonObject parsedCert)
		{
			Logger.LogEvent("CertificateCache::Add/Dictionary::ContainsKey");
			// A duplicate id still returns true, so callers cannot tell a new entry from an
			// existing one.
			if (mCache.ContainsKey(id))
				return true;

			Logger.LogEvent("CertificateCache::Add/Dictionary::Add");
			mCache.Add(id, parsedCert);

			return true;
		}
	}
}
