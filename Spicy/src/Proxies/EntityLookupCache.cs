/*
 * Wraps another IEntityLookup and keeps its answers. The index request and blinded record index
 * service infos are each fetched once under one shared lock and then reused. Site infos are cached
 * in two dictionaries, one keyed by site ID and one by distinguished name, and both are filled
 * together under a second lock. GetBRILookupInfo builds its result from the cached blinded record
 * index info. GetSiteLookupInfos always calls the wrapped lookup and adds to the cache only the
 * sites whose ID is not yet known.
 */
using Spicy.Primitives;
using System;
using System.Collections.Generic;

namespace Spicy.Proxies
{
    public class EntityLookupCache : IEntityLookup
    {
        /// <summary>
        /// Stays null until first requested; nothing in this class ever clears either service info
        /// once it is set.
        /// </summary>
        private SecureWebServiceLookupInfo _indexRequestServiceLookupInfo;
        private SecureWebServiceLookupInfo _blindedRecordIndexServiceLookupInfo;

        private readonly IEntityLookup _entityLookup;
        private readonly Dictionary<string, SiteLookupInfo> _distinguishedNameDictionary = new Dictionary<string, SiteLookupInfo>();
        private readonly Dictionary<Guid, SiteLookupInfo> _siteIDDictionary = new Dictionary<Guid, SiteLookupInfo>();
        /// <summary>
        /// Shared by both service info getters, so a caller of one getter can wait while the other
        /// getter's remote fetch runs.
        /// </summary>
        private readonly object _briLookupInfoLock = new object();
        /// <summary>
        /// Guards both site dictionaries, which are always written together by AddSiteLookupInfo.
        /// </summary>
        private readonly object _siteCacheLock = new object();

        public EntityLookupCache(IEntityLookup entityLookup)
        {
            _entityLookup = entityLookup;
        }

        public BRILookupInfo GetBRILookupInfo()
        {
            return ConvertToBriLookupInfo(GetBlindedRecordIndexServiceLookupInfo());
        }

        public SecureWebServiceLookupInfo GetIndexRequestServiceLookupInfo()
        {
            lock (_briLookupInfoLock)
            {
                // A null answer from the wrapped lookup is not remembered, so the next call asks
                // the wrapped lookup again.
                if (_indexRequestServiceLookupInfo == null)
                {
                    _indexRequestServiceLookupInfo = _entityLookup.GetIndexRequestServiceLookupInfo();
                }
                return _indexRequestServiceLookupInfo;
            }
        }

        public SecureWebServiceLookupInfo GetBlindedRecordIndexServiceLookupInfo()
        {
            lock (_briLookupInfoLock)
            {
                if (_blindedRecordIndexServiceLookupInfo == null)
                {
                    _blindedRecordIndexServiceLookupInfo = _entityLookup.GetBlindedRecordIndexServiceLookupInfo();
                }
                return _blindedRecordIndexServiceLookupInfo;
            }
        }

        public SiteLookupInfo GetSiteLookupInfoBySiteID(Guid siteID)
        {
            lock (_siteCacheLock)
            {
                if (_siteIDDictionary.ContainsKey(siteID))
                {
                    return _siteIDDictionary[siteID];
                }

                // The remote call runs while the lock is held, so concurrent lookups for other
                // sites wait until it returns.
                var info = _entityLookup.GetSiteLookupInfoBySiteID(siteID);
                // Dictionary.Add throws ArgumentException if the returned info's distinguished
                // name is already cached under another ID. A null info throws when its SiteID is
                // read.
                AddSiteLookupInfo(info);
                return info;
            }
        }

        public SiteLookupInfo GetSiteLookupInfoByDistinguishedName(string distinguishedName)
        {
            lock (_siteCacheLock)
            {
                if (_distinguishedNameDictionary.ContainsKey(distinguishedName))
                {
                    return _distinguishedNameDictionary[distinguishedName];
                }

                var info = _entityLookup.GetSiteLookupInfoByDistinguishedName(distinguishedName);
                AddSiteLookupInfo(info);
                return info;
            }
        }

        public SiteLookupInfo[] GetSiteLookupInfos()
        {
            // This fetch happens outside the lock, so cached lookups are not blocked while the
            // full list is retrieved.
            var siteLookupInfos = _entityLookup.GetSiteLookupInfos();
            lock (_siteCacheLock)
            {
                foreach (var info in siteLookupInfos)
                {
                    // Only the ID is checked. A site whose name is already cached under a
                    // different ID still reaches Add, which throws on the duplicate name.
                    if (!_siteIDDictionary.ContainsKey(info.SiteID))
                    {
                        AddSiteLookupInfo(info);
                    }
                }
            }

            // Returns the freshly fetched array. For sites that were already cached, the cache
            // keeps its older objects rather than these.
            return siteLookupInfos;
        }

        /// <summary>
        /// Adding to both maps at once lets a single fetch serve later lookups by either the site
        /// ID or the distinguished name.
        /// </summary>
        private void AddSiteLookupInfo(SiteLookupInfo info)
        {
            _siteIDDictionary.Add(info.SiteID, info);
            _distinguishedNameDictionary.Add(info.DistinguishedName, info);
        }

        /// <summary>
        /// Built from the blinded record index service info.
        /// </summary>
        private static BRILookupInfo ConvertToBriLookupInfo(SecureWebServiceLookupInfo info)
        {
            // Copies Uri, DistinguishedName and Certificate. If the cached service info is null,
            // reading info.Uri throws NullReferenceException.
            return new BRILookupInfo
            {
                Uri = info.Uri,
                DistinguishedName = info.DistinguishedName,
                Certificate = info.Certificate
            };
        }
    }
}
