using System.Collections.Generic;
using AxBrowserUtil;

namespace com.sap.nw.nwbc.browser.ie.util
{
    /// <summary>
    /// Debug tools of an Internet Explorer document. The client creates them with the control they
    /// belong to, also for a control whose engine runs in the external host process; they work on
    /// the native document that control hands them.
    /// </summary>
    public class IeWebDebugTools : IWebDebugTools
    {
        private IeHtmlDocument _document;

        public IeWebDebugTools(IWebBrowserCtrl owner)
        {
        }

        public object NativeDocument { get; set; }

        public void InvalidateDocument()
        {
            _document = null;
        }

        /// <summary>
        /// The current document, made from <see cref="NativeDocument"/> on first read after
        /// <see cref="InvalidateDocument"/>; null without a native document.
        /// </summary>
        public IWebDebugDocument Document
        {
            get
            {
                if (_document == null && NativeDocument != null)
                    _document = new IeHtmlDocument(NativeDocument);
                return _document;
            }
        }
    }

    /// <summary>
    /// An Internet Explorer document as the debug tools see it, with the script errors it raised.
    /// </summary>
    public class IeHtmlDocument : IWebDebugDocument
    {
        public IeHtmlDocument(object nativeDocument)
        {
            NativeDocument = nativeDocument;
        }

        public object NativeDocument { get; }

        public List<string> ScriptErrors { get; } = new List<string>();

        public void OnScriptError(string errorMessage)
        {
            ScriptErrors.Add(errorMessage);
        }

        public void OnScriptError(object sender, INativeBrowserEvents_OnScriptErrorEvent ev)
        {
            OnScriptError(new ScriptErrorMessage(ev.pVal).ToString());
        }
    }

    /// <summary>
    /// The text of a script error from the engine's values, which come as name/value pairs:
    /// "name=value, name=value".
    /// </summary>
    public class ScriptErrorMessage
    {
        private readonly object[] _values;

        public ScriptErrorMessage(object[] pVal)
        {
            _values = pVal ?? new object[0];
        }

        public override string ToString()
        {
            var pairs = new List<string>();
            for (int i = 0; i + 1 < _values.Length; i += 2)
                pairs.Add(_values[i] + "=" + _values[i + 1]);
            return string.Join(", ", pairs);
        }
    }
}
