/*
 * Rewrites and inspects the URLs the client opens: strips and adds query parameters, builds
 * SapguiUrl objects from a connection's system parameters, and decorates URLs for backend
 * applications. PimpSapUrl is the main decoration path: it adds configured debug parameters for
 * the connection's host, then, depending on the CanvasAppType, adds session parameters and
 * context, rewrites or inserts a base64 mangling segment in brackets, or marks FPM apps
 * headerless. GenerateESID feeds both the ESID parameter and the mangling segments. Most mutators
 * take the URL by ref and replace it in place.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.info;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;
using System.Linq;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.config;
using NwbcThemes;

namespace com.sap.nw.nwbc.nwbcruntime.util
{
  public class UrlTools
  {
    /// <summary>
    /// Timestamp parameters written by AppendEpVersion, refreshed by UpdateTimestamps and stripped
    /// by RemoveSessionParams.
    /// </summary>
    private const string EpTimestampParameter = "sap-ep-tstamp";

    private const string WdTimestampParameter = "sap-wd-tstamp";

    #region Constants
    public const string BcWebdynpro = "/bc/webdynpro/";
    public const string EsSearchPrefix = "/sap/es/search";

    public const string FlpHomeIntent = "Shell-home";
    #endregion
    /// <summary>
    /// The URL prefixes, as regular expressions, of the ICF services on the host of <paramref name="url"/> that the
    /// client opens itself: the service of the connection (the path of <paramref name="url"/>), /sap/bc/ (web GUI,
    /// Web Dynpro, BSP, client services), /sap/public/ (logoff, public resources) and the enterprise search. Null
    /// when <paramref name="url"/> is no absolute http(s) URL.
    /// </summary>
    public static IEnumerable<string> GetIcfServices(string url)
    {
      if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        return null;
      string host = Regex.Escape(uri.Scheme + "://" + uri.Authority);
      return new[] { uri.AbsolutePath, "/sap/bc/", "/sap/public/", EsSearchPrefix }.Distinct().Select(path => host + Regex.Escape(path));
    }

    /// <summary>
    /// Builds 17 digits from local time: four-digit year, then two digits each for month, day,
    /// hour, minute and second, then three for milliseconds.
    /// </summary>
    private static string GetTimestamp()
    {
      DateTime now = System.DateTime.Now;
      string timestamp = now.Year.ToString("D4") +
      now.Month.ToString("D2") + now.Day.ToString("D2") +
      now.Hour.ToString("D2") + now.Minute.ToString("D2") +
      now.Second.ToString("D2") + now.Millisecond.ToString("D3");
      return timestamp;
    }

    /// <summary>
    /// Replaces the value of the first occurrence of param= up to the next '&amp;' or the end; a
    /// missing parameter leaves url unchanged. E.g. a?p=1&amp;q=2 with p and 9 gives a?p=9&amp;q=2.
    /// </summary>
    private static void UpdateURLParameter(ref string url, string param, string value)
    {
      int startOfParameter = url.IndexOf(param + "=");
      //only update if the param exists
      if (startOfParameter >= 0)
      {
        //adjust
        startOfParameter += param.Length + 1;

        int indexOfNext = url.IndexOf('&', startOfParameter);
        url = url.Substring(0, startOfParameter) + value + (indexOfNext >= 0 ? url.Substring(indexOfNext) : "");
      }
    }

    public static void RemoveHashIfNeeded(ref string url)
    {
      // The check keeps IndexOf from returning -1, which Substring would reject; everything from
      // the first '#' on is cut.
      if (!url.Contains("#"))
        return;

      int idx = url.IndexOf("#", StringComparison.CurrentCultureIgnoreCase);

      url = url.Substring(0, idx);
    }

    /// <summary>
    /// Only absolute, well-formed URLs are touched. Each value the query parser finds for paramName
    /// is matched as name=value, case-insensitively, and removed with one separator: after '?' the
    /// following '&amp;' goes, otherwise the preceding char. E.g. h/p?a=1&amp;b=2 loses a as
    /// h/p?b=2 and b as h/p?a=1, and h/p?a=1 loses a as h/p. Exceptions are logged and end the
    /// method.
    /// </summary>
    public static void RemoveURLParamater(ref string url, string paramName)
    {
      if (!url.IsSet() || !paramName.IsSet() || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
        return;

      try
      {
        var uri = new Uri(url);
        var ns = ConvertUtils.ParseQueryString(uri.Query, false);
        var values = ns.GetValues(paramName);

        if (values != null)
        {
          foreach (var val in values)
          {
            var param = $"{paramName}={val}";
            var startOfParam = url.IndexOf(param, StringComparison.CurrentCultureIgnoreCase);
            if (startOfParam > 0)
            {
              // find hash position to calculate the url length
              var hashIndexRaw = url.IndexOf("#", StringComparison.CurrentCultureIgnoreCase);
              var fragmentLength = hashIndexRaw > 0 ? url.Length - hashIndexRaw : 0;
              // The parameter is last when it ends where the fragment starts, or at the end when
              // there is no '#'.
              var isEndOfUrl = startOfParam + param.Length == url.Length - fragmentLength;

              var charBeforeParam = url[startOfParam - 1];
              // Removing name=value& keeps the '?' for the parameters that follow.
              if (charBeforeParam == '?' && !isEndOfUrl)
                url = url.Replace(param + "&", "", StringComparison.CurrentCultureIgnoreCase);
              else
                url = url.Replace(charBeforeParam + param, "", StringComparison.CurrentCultureIgnoreCase);
            }
          }
        }

        // Some applications use URLs like .../;sap-ext-sid=<id>?sap-client=100&language=CN
        // A semicolon is not a legal separator of URL parameters for the parse function. Therefore, only the first parameter "sap-ext-sid" is detected.
        // So the URL parameter is removed separately here when a ";" precedes it inside the URL.
        if (paramName == EP_ESID_PARAMETER && url.Contains($";{EP_ESID_PARAMETER}="))
        {
          // Cuts the ;sap-ext-sid=... segment up to the next '?', e.g.
          // .../;sap-ext-sid=X?sap-client=100 becomes .../?sap-client=100; without a following '?'
          // nothing is cut.
          var startOfParam = url.IndexOf($";{EP_ESID_PARAMETER}=");
          var endOfParam = url.IndexOf("?", startOfParam);
          if (startOfParam > 0 && endOfParam > 0 && endOfParam > startOfParam)
          {
            var catParam = url.Substring(startOfParam, endOfParam - startOfParam);
            url = url.Replace(catParam, "");
          }
        }
      }
      catch (Exception ex)
      {
        Log.LogException(ex, "Failed to RemoveURLParamater");
      }
    }

    private static SapguiUrl CreateNewUrl(string protocol, string httpPort, string webGuiPath, string language,
      string host, string serviceNo, string systemId, string client,
      string transaction, string decodedParams)
    {
      // The theme comes from the current settings and is converted with SapguiUrl.ThemeFromString.
      AccSettings accSettings = SapguiEnvironment.CurrentAccSettings();
      var theme = SapguiUrl.ThemeFromString(accSettings.Theme);

      var result = new SapguiUrl(protocol, host, httpPort, webGuiPath, client, language, "", systemId, serviceNo,
        transaction, decodedParams, theme, null);
      return result;
    }


    /// <summary>
    /// Host, service, system id and client come from the caller; protocol, HTTP port and path from
    /// the connection's backend, and the language from conn.Language rather than the backend's
    /// EssLanguage used by the other overload.
    /// </summary>
    public static SapguiUrl CreateNewRemoteUrl(Connection conn, string host, string serviceNo, string systemId, string client, string transaction, string decodedParams)
    {
      string protocol = conn.Backend.GetSysParamValue(SystemInfoParamT.EssProtocol);
      string httpPort = conn.Backend.GetSysParamValue(SystemInfoParamT.EssHttpPort);
      string webGuiPath = conn.Backend.GetSysParamValue(SystemInfoParamT.EssWebguiPath);
      string language = conn.Language;
      return CreateNewUrl(protocol, httpPort, webGuiPath, language, host, serviceNo, systemId, client, transaction, decodedParams);
    }

    /// <summary>
    /// All parts except the system id are read from the backend's system parameters.
    /// </summary>
    public static SapguiUrl CreateNewUrl(Connection conn, string client, string transaction, string decodedParams)
    {
      string host = conn.Backend.GetSysParamValue(SystemInfoParamT.EssHostName);
      string serviceNo = conn.Backend.GetSysParamValue(SystemInfoParamT.EssPort);
      string systemId = conn.SystemId;

      string protocol = conn.Backend.GetSysParamValue(SystemInfoParamT.EssProtocol);
      string httpPort = conn.Backend.GetSysParamValue(SystemInfoParamT.EssHttpPort);
      string webGuiPath = conn.Backend.GetSysParamValue(SystemInfoParamT.EssWebguiPath);
      string language = conn.Backend.GetSysParamValue(SystemInfoParamT.EssLanguage);

      return CreateNewUrl(protocol, httpPort, webGuiPath, language, host, serviceNo, systemId, client, transaction, decodedParams);
    }

    public static SapguiUrl CreateNewUrl(Connection conn, string transaction, string decodedParams)
    {
      // The client is the backend's EssClient value.
      string client = conn.Backend.GetSysParamValue(SystemInfoParamT.EssClient);
      return CreateNewUrl(conn, client, transaction, decodedParams);
    }

    /// <summary>
    /// For WEBDYNPRO_JAVA the connection language is set when present and rfcDestinationLanguage is
    /// ignored; other types get rfcDestinationLanguage only when it is set. The debug line is
    /// written even when no language was added.
    /// </summary>
    public static string AddLanguageToUrl(string url, CanvasAppType apptype, Connection connection, string rfcDestinationLanguage=null)
    {
      // sap-language parameter must appear in Webdynpro App for correct Language authentication
      if (apptype == CanvasAppType.WEBDYNPRO_JAVA)
      {
        var language = connection.Language;

        if (language.IsSet())
          BaseUrlUtil.AddOrReplaceUrlParameter(ref url, "sap-language", language);

        Log.Debug("Parameter language added into URL with value: " + language);
      }
      else if (rfcDestinationLanguage.IsSet())
      {
        BaseUrlUtil.AddOrReplaceUrlParameter(ref url, "sap-language", rfcDestinationLanguage);
      }

      return url;
    }

    private const string EP_VERSION_PARAMETER = "sap-ep-version";
    private const string EP_VERSION_VALUE = "7";
    private const string EP_ESID_PARAMETER = "sap-ext-sid";

    /// <summary>
    /// Strips the four parameters AppendEpVersion can add: version, ESID and both timestamps.
    /// </summary>
    public static void RemoveSessionParams(ref string url)
    {
      RemoveURLParamater(ref url, EP_VERSION_PARAMETER);
      RemoveURLParamater(ref url, EP_ESID_PARAMETER);
      RemoveURLParamater(ref url, EpTimestampParameter);
      RemoveURLParamater(ref url, WdTimestampParameter);
    }

    /// <summary>
    /// Adds context, theme, language and color to the session parameters being stripped.
    /// </summary>
    public static void RemoveDynamicParams(ref string url)
    {
      RemoveSessionParams(ref url);
      RemoveURLParamater(ref url, "sap-nwbc-context");
      RemoveURLParamater(ref url, "sap-theme");
      RemoveURLParamater(ref url, "sap-language");
      RemoveURLParamater(ref url, "sap-nwbc-color");
    }

    /// <summary>
    /// Trailing dots are trimmed before trailing hashes, so x#. becomes x, while x.# keeps its dot
    /// and becomes x.
    /// </summary>
    public static void TrimUrl(ref string url)
    {
      if (url.EndsWith("."))
        url = url.TrimEnd('.');
      if (url.EndsWith("#"))
        url = url.TrimEnd('#');
    }

    public static void PimpSapUrl(ref string url, CanvasAppType canvasAppType, Connection connection)
    {     
      // Null when ThemeManagerFacade.Implementor is null.
      string theme = ThemeManagerFacade.Implementor?.CurrentTheme.WUIManglingParameterValue;

      var sid = connection.Url;
      var type = connection.Type;
      // Without a connection URL nothing is changed; debug parameters then apply to every
      // connection type, the rest only to APPLICATION_SERVER and WEBSERVICE connections.
      if (!sid.IsSet())
        return;

      url = AppendDebugUrlParams(url, sid);

      if (type != ConnectionType.APPLICATION_SERVER && type != ConnectionType.WEBSERVICE)
        return;

      if (!url.IsSet())
        return;

      // Because of the negation, this branch is taken when the type is WEBDYNPRO or PORTAL, when
      // the URL contains /bc/webdynpro/, or for a URL type with the search prefix; e.g. a WEBGUI
      // type with a /bc/webdynpro/ URL gets session parameters, not BSP mangling. Only the
      // remaining URLs reach the type-specific branches.
      if (!((canvasAppType != CanvasAppType.WEBDYNPRO)
        && url.IndexOf(BcWebdynpro) < 0
        && (canvasAppType != CanvasAppType.PORTAL))
        || ((canvasAppType == CanvasAppType.URL)
            && url.IndexOf(EsSearchPrefix) >= 0))
      {
        AppendEpVersion(ref url);
        AddNwbcContext(ref url, connection);
      }
      else if (canvasAppType == CanvasAppType.WEBCLIENT_UI)
      {       
        PimpWUIMangling(ref url, theme);
      }
      else if (canvasAppType == CanvasAppType.WEBGUI)
      {
        PimpBSPMangling(ref url, theme, connection);
      }
      else if (canvasAppType == CanvasAppType.FPM && type != ConnectionType.WEBSERVICE)
      {
        // Try to make FPM a headerless app by default
        BaseUrlUtil.AddOrReplaceUrlParameter(ref url, "appState", "headerless");
      }
    }

    private static string AppendDebugUrlParams(string url, string connUrl)
    {
      if (!url.IsSet())
        return url;

      string debugParams = ConfigManager.Instance.ReadValue<string>(ConfigEntry.OPP_EP_DEBUG_PARAMS);
      if (debugParams.IsSet())
      {
        var connUri = new Uri(connUrl);
        var urlUri = new Uri(url);

        //only add debug params for our system
        if (connUri.Host == urlUri.Host)
        {
          // Whether a query exists is decided before any leading separator is removed.
          var separator = url.IndexOf('?') >= 0;

          // first char needs to be a ? or &
          if (url[0] == '?' || url[0] == '&')
            url = url.Substring(1);

          url += (separator ? '&' : '?');
          url += debugParams;
        }
      }

      return url;
    }

    /// <summary>
    /// Finds the first (...) segment, base64-decodes it, replaces the existing e value with a new
    /// ESID and, when a theme is given, the t value, then re-encodes it in place. E.g. decoded
    /// t=a&amp;e=old becomes t=&lt;theme&gt;&amp;e=&lt;new ESID&gt;. Without a closing bracket the
    /// URL is kept.
    /// </summary>
    private static void PimpWUIMangling(ref string url, string theme)
    {
      int indexManglingOpeningBracket = url.IndexOf('(');
      if (indexManglingOpeningBracket < 0)
        return;
      int indexManglingClosingBracket = url.IndexOf(')', indexManglingOpeningBracket + 1);
      if (indexManglingClosingBracket <= indexManglingOpeningBracket)
        return;
      //the mangling string itself
      string manglingString = url.Substring(indexManglingOpeningBracket + 1, indexManglingClosingBracket - indexManglingOpeningBracket - 1);
      string manglingStringDecoded = ConvertUtils.Base64Decode(manglingString);

      //get new ESID
      string newESID = GenerateESID();

      manglingStringDecoded = UpdateManglingParam(manglingStringDecoded, "e", newESID);
      if (theme != null)
        manglingStringDecoded = UpdateManglingParam(manglingStringDecoded, "t", theme);

      //encode again and build new WUI mangling
      manglingString = ConvertUtils.Base64Encode(manglingStringDecoded);
      url = url.Substring(0, indexManglingOpeningBracket + 1) + manglingString + url.Substring(indexManglingClosingBracket);
    }

    /// <summary>
    /// Only an existing key is replaced, found at the start or after '&amp;'. The offsets 2 and 3
    /// skip name= and &amp;name= for one-character names, which all callers pass. E.g.
    /// t=x&amp;e=abc with e and NEW: &amp;e= is at 3, the value starts at 6, no '&amp;' follows, so
    /// the result is t=x&amp;e=NEW.
    /// </summary>
    private static string UpdateManglingParam(string decodedMangling, string paramName, string newVal)
    {
      paramName = paramName + "=";
      int startOfVal = decodedMangling.IndexOf("&" + paramName);
      if (startOfVal < 0)
      {
        if (decodedMangling.StartsWith(paramName))
          startOfVal = 2;
      }
      else
        startOfVal += 3;

      //only update if the param exists
      if (startOfVal >= 0)
      {
        int endOfVal = decodedMangling.IndexOf('&', startOfVal);
        // IndexOf gives -1 when the value is last, which takes the else branch.
        if (endOfVal >= startOfVal)
          decodedMangling = decodedMangling.Substring(0, startOfVal) + newVal + decodedMangling.Substring(endOfVal);
        else // end of decodedMangling, just cut off rest
          decodedMangling = decodedMangling.Substring(0, startOfVal) + newVal;
      }

      return decodedMangling;
    }

    private static void PimpBSPMangling(ref string url, string theme, Connection connection)
    {
      string manglingStringDecoded = "";

      if (theme != null)
        AddManglingParam(ref manglingStringDecoded, "t", theme);


      AddManglingParam(ref manglingStringDecoded, "c", connection.Client);
      AddManglingParam(ref manglingStringDecoded, "l", connection.Language);

      string newESID = GenerateESID();
      AddManglingParam(ref manglingStringDecoded, "e", newESID);
      AddManglingParam(ref manglingStringDecoded, "w", "nwbc");

      string manglingString = ConvertUtils.Base64Encode(manglingStringDecoded);

      var uri = new Uri(url);

      int indexCompletePathStart = url.IndexOf(uri.AbsolutePath);
      if (indexCompletePathStart > 0)
      {
        int indexfirstSegmentStart = url.IndexOf('/', indexCompletePathStart + 1);
        if (indexfirstSegmentStart > 0)
        {
          url = url.Insert(indexfirstSegmentStart, "(" + manglingString + ")");
        }
      }
    }


    private static void AddManglingParam(ref string manglingString, string paramName, string value)
    {
      // The first pair gets no separator, so the result reads a=1&b=2.
      string separator = "&";
      if (String.IsNullOrEmpty(manglingString))
        separator = "";
      manglingString = manglingString + separator + paramName + "=" + value;
    }

    internal static void AppendEpVersion(ref string url)
    {
      var hasHash = url.EndsWith("#");

      var esid = GenerateESID();
      Log.Debug("Created new ESID: ", esid);

      if (url.IndexOf("sap-ext-sid=") < 0)
      {
        var toAppend = ";" + EP_ESID_PARAMETER + "=" + esid;
        var timestamp = GetTimestamp();
        toAppend = toAppend + "?" + EpTimestampParameter + "=" + timestamp +
                   "&" + WdTimestampParameter + "=" + timestamp;
        int idxQuestionMark = url.IndexOf('?');
        if (idxQuestionMark >= 0)
          url = url.Substring(0, idxQuestionMark) + toAppend + "&" + url.Substring(idxQuestionMark + 1);
        else
          url = url + toAppend;
      }
      else
      {
        Log.Debug("Keep ESID which is already in URL ", url);
        UpdateTimestamps(ref url);
      }

      if (url.IndexOf("sap-ep-version=") < 0)
        BaseUrlUtil.AddOrReplaceUrlParameter(ref url, EP_VERSION_PARAMETER, EP_VERSION_VALUE);

      if (hasHash)
        url = url.Replace("#", "") + "#";
    }

    /// <summary>
    /// Creates a new ESID (48 chars) from the first 24 characters of the ESID of the
    /// active connection (or of a new GUID) and a new GUID.
    /// </summary>
    private static string GenerateESID()
    {
      // The ESID of the active NwbcConnection supplies the first 24 characters, so it must be at
      // least that long; otherwise a fresh 36-character GUID does. 24 chars plus '-' plus a
      // 36-char GUID make 61, cut to 48, so the new GUID contributes its first 23 characters.
      var conn = RuntimeServices.Connections.ActiveConnection as NwbcConnection;
      string oldEsid = conn != null ? conn.Esid : System.Guid.NewGuid().ToString();
      string newEsid = oldEsid.Substring(0, 24) + "-" + Guid.NewGuid();

      string esid = newEsid.Substring(0, 48);
      return esid;
    }

    /// <summary>
    ///   Takes the url and updates the timestamp for the
    ///   wpServer/WebDynpro
    /// </summary>
    public static void UpdateTimestamps(ref string url)
    {
      // Both parameters get the same value, and only those already in the URL change.
      var timestamp = GetTimestamp();
      UpdateURLParameter(ref url, EpTimestampParameter, timestamp);
      UpdateURLParameter(ref url, WdTimestampParameter, timestamp);
    }

    /// <summary>
    ///   Appends the key and the url-encoded value to the url
    ///   if the value is set.
    /// </summary>
    public static void AppendToUrl(string key, string value, ref string url)
    {
      // The key is appended as is, so it must carry its own '='; only the value is URL-encoded.
      // Nothing is added for a null or empty value.
      if (String.IsNullOrEmpty(value))
        return;

      url += url.Contains("?") ? "&" : "?";
      url += key;
      url += ConvertUtils.UrlEncode(value);
    }

    internal static void AppendParameterStringToUrl(string parameters, ref string url)
    {
      if (!parameters.IsSet())
        return;

      // All leading '&' are trimmed before the separator is chosen by whether url has a '?'.
      if (parameters.StartsWith("&"))
        parameters = parameters.TrimStart('&');
      url += url.Contains("?") ? "&" : "?";
      url += parameters;
    }

    public static bool ContainsSessionParams(string url)
    {
      // A plain substring test for the ESID name, anywhere in the URL.
      return url.Contains(EP_ESID_PARAMETER);
    }

    /// <summary>
    /// Adds the nwbc/client version and runtime version to a given URL
    /// </summary>
    /// <param name="url">given URL</param>
    public static void AppendClientInfoToUrl(ref string url, NwbcConnection connection = null)
    {
      // The client version is written under two parameter names.
      var cv = BasicSystemInformation.FormattedClientVersion;
      if (cv.IsSet())
      {
        BaseUrlUtil.AddOrReplaceUrlParameter(ref url, "sap-nwbc-client_version", cv);
        BaseUrlUtil.AddOrReplaceUrlParameter(ref url, "nwbc_runtime_version", cv);
      }

      SupportBits sbits;
      string sb = ConfigManager.Instance.ReadValue<string>(ConfigEntry.BACKEND_SUPPORT_BITS);
      // Configured support bits win; an unparseable value falls back to 00, and without
      // configuration five default bits are set.
      if (sb.IsSet())
      {
        try
        {
          sbits = new SupportBits(sb);
        }
        catch (SupportBitsException ex)
        {
          DebugUtil.IgnoreException(ex, "Failed to initialize support bits: " + sb);
          sbits = new SupportBits("00");
        }
      }
      else
      {
        sbits = new SupportBits();
        sbits.Set(SupportBits.NWBC_Navigation);
        sbits.Set(SupportBits.NWBC_OBN_Navigation);
        // Adding first generic bit
        sbits.Set(SupportBits.NWBC_TABBED_Browsing);
        // NWBCNavMessagesUrl
        sbits.Set(SupportBits.NWBC_NATIVE_SAPGUI_NAV);
        // NWBCNavigationViaPushChannel
        sbits.Set(SupportBits.NWBC_PUSH_CHANNEL_INTEGRATION);
      }

      BaseUrlUtil.AddOrReplaceUrlParameter(ref url, "sap-nwbc-supportbits", sbits.ToString());

      // The connection type comes from the given connection or, failing that, the active one, and
      // is added only when set.
      var conn = connection ?? RuntimeServices.Connections.ActiveConnection as NwbcConnection;
      string connType = NwbcRuntimeUtil.GetConnectionType(conn);
      if (connType.IsSet())
        BaseUrlUtil.AddOrReplaceUrlParameter(ref url, "sap-nwbc-connection-type", connType);
    }

    /// <summary>
    /// add collected usage data to the URL for own system applications
    /// "sap-usage-data" is used for all collected usage data
    /// </summary>
    public static void AppendUsageDataUrlParameter(ref string url, NwbcConnection connection)
    {
      // Builds name=value pairs, encodes the whole string once more with Uri.EscapeDataString and
      // appends it as sap-usage-data, always joined with '&'. The double encoding turns the inner
      // '&' and '=' into %26 and %3D, so the pairs travel as one parameter value. The active
      // connection's type is used when there is one, else the given connection's.
      var activeConnection = RuntimeServices.Connections.ActiveConnection;

      //key of the additional parameter
      string paramKey = "sap-usage-data";

      //standard payload
      string payload = "product=SAP Business Client";

      //BC version - of the BC frontend
      string bc64bitSuffix = System.Environment.Is64BitProcess ? "64" : "32";
      string bcVersion = "&bc-version=" + BasicSystemInformation.FormattedClientVersion + "." + bc64bitSuffix;

      //backend type
      string bcConnectionType = "&bc-connection-type=" + (activeConnection?.Type.ToBackendConnectionType() ?? connection.Type.ToBackendConnectionType()).ToString();

      // theme in use
      var usedTheme = "&bc-theme=" + ConvertUtils.UrlEncode(ThemeManagerFacade.Implementor?.CurrentTheme.SapThemeUrlParameterValue);

      // frontend browser
      var uin = NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.DOUM_BROWSER_TYPE);

      // Any browser type other than Edge is reported as IE.
      BrowserType bType = (BrowserType)uin.Value;
      var bString = "IE";
      if (bType == BrowserType.Edge)
        bString = "Edge";
      var browser = "&bc-browser=" + ConvertUtils.UrlEncode(bString);

      // Windows architecture
      string wa = "&bc-os-architecture=" + WindowsVersion.INSTANCE.OsArchitecture;

      // Windows platform
      string wp = "&bc-os-platform=" + (WindowsVersion.INSTANCE.Is64bitOS ? "64Bit" : "32Bit");

      // Windows workstation or server
      string ws = "";
      if (!WindowsVersion.INSTANCE.IsWorkstation)
        ws = "&bc-os-server=x";

      // Indicator if processed in Remote Desktop and Citrix
      string wr = "";
      if (UiUtil.IsRunningOnRemoteSession2)
      {
        var rs = Native.GetSessionProtocolType();
        // The session protocol is sent as its integer value.
        wr = "&bc-os-session-type=" + ((int)rs).ToString();
      }

      // Indicator for external startup
      string es = (connection != null) && connection.IsExternalStartup ? "&bc-ext-startup=x" : "";

      // Hosts of the backends are not equal
      string re = "";
      // The remote flag is set only when both connections exist, both URLs parse as absolute, and
      // their hosts differ.
      if (activeConnection != null && connection != null)
      {
        if (Uri.TryCreate(activeConnection.Url, UriKind.Absolute, out Uri absoluteServiceUri) &&
            Uri.TryCreate(connection.Url, UriKind.Absolute, out Uri absoluteUri))
        {
          if (absoluteServiceUri.Host != absoluteUri.Host)
            re = "&bc-remote-system=x";
        }
      }

      // SAP GUI app in WinGUI
      string wn = "";
      if (connection is ISecondaryConnection sconn)
      {
        if (sconn.StartingAppType == CanvasAppType.SAP_GUI)
          wn = "&bc-wingui=x";
      }

      //combine all following data into "usage-data-value"
      var usageDataValue = payload + bcVersion + bcConnectionType + usedTheme + browser + wa + wp + ws + wr + es + re + wn;

      //url encode the "usage-data-value"
      var urlEncUsageDataValue = Uri.EscapeDataString(usageDataValue);

      //append to URL
      url += "&" + paramKey + "=" + urlEncUsageDataValue;
    }

    /// <summary>
    /// logs an required application param, such that it is avail for subsequent apps
    /// see ECRCLNTOB-156.
    /// </summary>
    /// <param name="url">IN: current URL</param>
    /// <param name="connection">the current connection</param>
    public static void AddNwbcContext(ref string url, Connection connection = null)
    {
      // The CONTEXT value of the given or active connection is appended verbatim as a query part,
      // unless the URL already contains sap-nwbc-context=.
      if (connection == null)
        connection = RuntimeServices.Connections.ActiveConnection as NwbcConnection;

      string value = connection?.Backend.GetSysParamValue(SystemInfoParamT.CONTEXT);
      if (value.IsSet() && !url.Contains("sap-nwbc-context="))
      {
        char delimiter = url.IndexOf('?') >= 0 ? '&' : '?';
        url += delimiter + value;
      }
    }

    /// <summary>
    /// Removes sap-nwbc-context=&lt;value&gt; up to the next '&amp;' or the end, trims trailing
    /// '&amp;' and returns the value, or an empty string when nothing was removed. E.g.
    /// h?a=1&amp;sap-nwbc-context=X becomes h?a=1 and X is returned.
    /// </summary>
    public static string RemoveNwbcContext(ref string url)
    {
      string nwbcStr = "sap-nwbc-context=";
      if (url.Contains(nwbcStr))
      {
        var idxStart = url.IndexOf(nwbcStr);
        var idxEnd = url.IndexOf("&", idxStart);
        if (idxEnd < idxStart)
          idxEnd = url.Length;

        if (idxStart > 0 && idxEnd > 0 && idxEnd > idxStart)
        {
          string param = url.Substring(idxStart, idxEnd - idxStart);
          url = url.Replace(param, "");
          url = url.TrimEnd('&');
          return param.Replace(nwbcStr, "");
        }
      }
      return "";
    }

    /// <summary>
    /// Replaces everything before the backend's EssWebguiPath, that is scheme, host and port, with
    /// the lowercased DISP_HOSTNAME; Replace substitutes every occurrence of that prefix. Any
    /// exception, such as one from a path that is not in the URL, leaves url unchanged.
    /// </summary>
    public static void ReplaceHostForWebGuiUrl(ref string url, Connection connection)
    {
      if (url == null || connection == null)
        return;

      try
      {
        string prefix = connection.Backend.GetSysParamValue(SystemInfoParamT.EssWebguiPath);
        if (prefix.IsSet())
        {
          var idxWebgui = url.IndexOf(prefix);

          string host = url.Substring(0, idxWebgui);
          string newHost = connection.Backend.GetSysParamValue(SystemInfoParamT.DISP_HOSTNAME);

          if (newHost.IsSet())
          {
            url = url.Replace(host, newHost.ToLowerInvariant());
          }
        }
      }
      catch (Exception)
      {
      }
    }
    public static bool IsEqualTransaction(SapguiUrl url1, SapguiUrl url2)
    {
      // Equal only when transaction, service, client, system id, port and decoded parameters all
      // match by ordinal string comparison; other fields such as the host are not compared.
      if (url1.Transaction == url2.Transaction && url1.Service == url2.Service && url1.Client == url2.Client
        && url1.SystemId == url2.SystemId && url1.Port == url2.Port && url1.DecodedParams == url2.DecodedParams)
      {
        return true;
      }

      return false;
    }

    
   
    public static bool IsSapGuiUrl(Connection connection, string url)
    {
      bool isSapGuiUrl;
      try
      {
        // The backend's EssWebguiPath is used when set, otherwise a fixed default path; the test
        // is a case-sensitive substring match, and any exception yields false.
        string itsPath = connection != null && connection.Backend.GetSysParamValue(SystemInfoParamT.EssWebguiPath).IsSet() ? 
                         connection.Backend.GetSysParamValue(SystemInfoParamT.EssWebguiPath) : "/sap/bc/gui/sap/its/webgui";
        isSapGuiUrl = url.Contains(itsPath);
      }
      catch (Exception ex)
      {
        Log.Verbose("Not possible to check whether it is web gui URL" + ex.Message);
        isSapGuiUrl = false;
      }
      return isSapGuiUrl;
    }

    public static bool IsWebDynproUrl(CanvasAppType type, string url)
    {
      // The URL test is done on a lowercased copy, so the /bc/webdynpro/ match ignores case.
      return type == CanvasAppType.WEBDYNPRO || url.ToLower().Contains(BcWebdynpro);
    }
    
    public static bool IsPortalUrl(string url)
    {
      if (!url.IsSet())
        return false;
      // True when url contains any of these fixed fragments, compared case-sensitively; null or
      // unset urls give false.
      var searchTexts = new[]{"sap/bw/BEx", "/irj/", "servlet/prt/portal/prtroot/pcd!3aportal_content", "OpenDocument/opendoc/openDocument.js", "/com.sap.ip.bi.web.portal.mimes/"};
      return searchTexts.Any(url.Contains);
    }

  }
}
