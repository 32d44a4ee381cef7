/*
 * Stores content in a cache and returns the name of its cache file. UpdateCache reuses an existing
 * entry only when its file still exists and its server time stamp equals timeStamp, then
 * refreshing just its type and expiration; otherwise it writes a new entry, as a stream or as an
 * object. Both paths end with SaveAll.
 */
using System;
using System.IO;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.util
{
  public static class WebServiceUtil
  {

    public static string UpdateCache(object content, string cacheKey, string timeStamp, CacheManagerType type,
                                     int month, NWBCCacheType cacheType, Connection connection)
    {
      // A stream is rewound first so the whole content gets written.
      if (content is Stream)
        NwbcRuntimeUtil.SetStreamToBegin(content as Stream);

      string fileName = "";

      var cm = CacheManagerFactory.GetCacheManager(type, true, 0);
      var ce = cm.GetCacheEntry(cacheKey);

      // Expiry is now plus month months, stored as yyyyMMddHHmmss.
      DateTime expireDate = DateTime.Now.AddMonths(month);

      // Backend values win; the connection's own fields are used only when they are null. Together
      // they form the file name prefix systemId_client_.
      string systemId = connection.Backend.GetSysParamValue(SystemInfoParamT.SID) ?? connection.SystemId;
      string client = connection.Backend.GetSysParamValue(SystemInfoParamT.EssClient) ?? connection.Client;

      if (ce == null || !cm.IsCacheFileExistsForEntry(ce) || (timeStamp != ce.serverTimeStamp))
      {
        var cachEntry = new NWBCCacheEntry();
        cachEntry.serverTimeStamp = timeStamp;
        cachEntry.id = cacheKey;
        cachEntry.type = cacheType;
        cachEntry.expirationDate = expireDate.ToString("yyyyMMddHHmmss");
        
        if (content is Stream)
          fileName = cm.AddContentAsStream(cachEntry, systemId + "_" + client + "_", content, false);
        else
          fileName = cm.AddContent(cachEntry, systemId + "_" + client + "_", content, false);
      }
      else
      {
        ce.type = cacheType;  // otherwise the issue ECRCLNTOB-747 will occur to have NOICON type cache
        ce.expirationDate = expireDate.ToString("yyyyMMddHHmmss");
        fileName = ce.fileName;
      }

      cm.SaveAll();
      return fileName;
    }
  }
}
