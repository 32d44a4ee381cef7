using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.browser
{
    /// <summary>
    /// Base of the in-process browser controls. It keeps the state the engine reports (location,
    /// title, busy and ready state, security level) and the settings of the control, and raises
    /// <see cref="PropertyChanged"/> when one of them changes; the engine-specific rest is left to
    /// the subclass.
    /// </summary>
    public abstract class SapBrowser : IWebBrowserCtrl, IControlWrapper, INotifyPropertyChanged, ISearchUiHandler
    {
        protected string _locationUrl;

        private string _documentTitle;
        private bool _busy;
        private WebBrowserReadyState _readyState = WebBrowserReadyState.Uninitialized;
        private SecurityEncryptionLevel _securityLevel = SecurityEncryptionLevel.None;
        private bool _enableElementEvents;
        private bool _ignoreScriptErrors;
        private int _opticalZoom = 100;
        private TaskCompletionSource<bool> _operation;
        private System.Threading.Timer _buttonTimer;
        private SynchronizationContext _buttonTimerContext;
        private bool _reportedCanGoBack;
        private int _buttonTimerTicks;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises <see cref="PropertyChanged"/>.
        /// </summary>
        protected virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// Stores the value and raises the change when it differs from the field's value.
        /// </summary>
        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region State set by the subclass

        public string LocationUrl
        {
            get { return _locationUrl; }
            set { Set(ref _locationUrl, value, nameof(LocationUrl)); }
        }

        public string DocumentTitle
        {
            get { return _documentTitle; }
            set { Set(ref _documentTitle, value, nameof(DocumentTitle)); }
        }

        /// <summary>
        /// Loading state; when it ends, the pending operation (<see cref="StartOperation"/>) has
        /// succeeded.
        /// </summary>
        public bool Busy
        {
            get { return _busy; }
            set
            {
                Set(ref _busy, value, nameof(Busy));
                if (!value)
                    Interlocked.Exchange(ref _operation, null)?.TrySetResult(true);
            }
        }

        /// <summary>The current page's URL (<see cref="LocationUrl"/>).</summary>
        public string Url
        {
            get { return LocationUrl; }
            set { LocationUrl = value; }
        }

        public WebBrowserReadyState ReadyState
        {
            get { return _readyState; }
            set { Set(ref _readyState, value, nameof(ReadyState)); }
        }

        public SecurityEncryptionLevel SecurityLevel
        {
            get { return _securityLevel; }
            set { Set(ref _securityLevel, value, nameof(SecurityLevel)); }
        }

        #endregion

        #region Settings

        public bool EnableElementEvents
        {
            get { return _enableElementEvents; }
            set { Set(ref _enableElementEvents, value, nameof(EnableElementEvents)); }
        }

        public bool IgnoreScriptErrors
        {
            get { return _ignoreScriptErrors; }
            set { Set(ref _ignoreScriptErrors, value, nameof(IgnoreScriptErrors)); }
        }

        /// <summary>
        /// Zoom in percent (100 = none); a change is raised as a property change, which the
        /// subclass applies to its engine.
        /// </summary>
        public virtual int OpticalZoom
        {
            get { return _opticalZoom; }
            set { Set(ref _opticalZoom, value, nameof(OpticalZoom)); }
        }

        public virtual double DpiScaleFactor { get; set; } = 1d;

        public bool IsSapSession { get; set; }

        public object Canvas { get; set; }

        public IWebBrowserCtrl Opener { get; set; }

        /// <summary>True for the control of the client's main window.</summary>
        public bool IsMain { get; set; }

        /// <summary>
        /// True while the control only fetches a download that another application asked for;
        /// the end is reported through <see cref="DownloadModeCompleted"/>.
        /// </summary>
        public bool IsDownloadMode { get; set; }

        /// <summary>Called when a page of the main window (<see cref="IsMain"/>) has loaded.</summary>
        public EventHandler<LoadCompletedEventArgs> LoadCompleted { get; set; }

        /// <summary>The download of the download mode ended; the argument is its result.</summary>
        public event Action<string> DownloadModeCompleted;

        public abstract FontSize FontSize { set; }

        public abstract bool DisplayDeveloperTools { get; set; }

        #endregion

        #region Engine

        public abstract string BrowserEngine { get; }

        public abstract string BrowserVersion { get; }

        public abstract object Control { get; }

        public abstract object ActiveX { get; }

        public abstract object JavascriptObject { get; }

        public abstract IWebDebugTools DebugTools { get; }

        public abstract bool CanGoBack { get; }

        public abstract IJavascriptResponse EvaluateScript(string name, object[] parameters);

        public abstract Task<IJavascriptResponse> EvaluateScriptAsync(string name, object[] parameters);

        public abstract void ExecuteScript(string script);

        public abstract Task<string> GetDocumentTextAsync();

        public abstract IJavascriptResponse InvokeJsObjectMethod(object jsObject, string methodName, object[] methodParams);

        /// <summary>
        /// Calls <see cref="InvokeJsObjectMethod"/> on a pool thread.
        /// </summary>
        public virtual Task<IJavascriptResponse> InvokeJsObjectMethodAsync(object jsObject, string methodName, object[] methodParams)
        {
            return Task.Run(() => InvokeJsObjectMethod(jsObject, methodName, methodParams));
        }

        public abstract void Navigate(INavigateData navData);

        public abstract void Navigate(string urlString);

        public abstract void Refresh(bool completely);

        /// <summary>
        /// Goes one step back in the page's history.
        /// </summary>
        public virtual void Back()
        {
            ExecuteScript("history.back();");
        }

        public abstract void Stop();

        public abstract void TryLeavePage(Action<bool> completedCallback);

        public abstract void SetExternal(object windowExternal);

        /// <summary>
        /// Drops the listeners and the references to the opener and canvas.
        /// </summary>
        public virtual void Dispose()
        {
            _buttonTimer?.Dispose();
            _buttonTimer = null;
            PropertyChanged = null;
            Opener = null;
            Canvas = null;
        }

        #endregion

        #region Events

        public abstract event EventHandler<IBasicAuthenticationRequestedEventArgs> BasicAuthenticationRequested;

        public abstract event EventHandler<ICancellableEventArgs> Closing;

        public abstract event EventHandler<IDomContentLoadedEventArgs> DomContentLoaded;

        public abstract event EventHandler<IWebResourceEventArgs> FaviconUrlChanged;

        public abstract event EventHandler<IFileDownloadEventArgs> FileDownload;

        public abstract event EventHandler<EventArgs> InstanceCrashed;

        public abstract event EventHandler<IWebResourceEventArgs> NavigationCompleted;

        public abstract event EventHandler<INavigationFailedEventArgs> NavigationFailed;

        public abstract event EventHandler<INavigationStartingEventArgs> NavigationStarting;

        public abstract event EventHandler<INewWindowRequestedEventArgs> NewWindowRequested;

        public abstract event EventHandler<IWebResourceEventArgs> ScriptObjectAvailable;

        public abstract event EventHandler<EventArgs> UserNewWindow;

        public abstract event EventHandler<IRefreshEventArgs> UserRefresh;

        public abstract event EventHandler<IResourceDownloadEventArgs> ResourceDownloadStarting;

        public abstract event EventHandler<IResourceDownloadEventArgs> ResourceDownloaded;

        public abstract event EventHandler<ITabOutEventArgs> UserTabOut;

        public abstract event EventHandler<IOpenUrlWithTargetDispositionEventArgs> OpenUrlWithTargetDisposition;

        public abstract event EventHandler<ICertificateIssueEventArgs> CertificateIssue;

        public abstract event EventHandler<IJsBeforeUnloadEventArgs> JsBeforeUnload;

        #endregion

        #region Find in page

        public abstract bool DisplaySearchBar { get; }

        public abstract List<SearchFeatures> SearchFeatures { get; }

        public abstract void Find(string searchText, List<MatchOptions> matchOptions, bool forward, bool findNext);

        public abstract void StopFinding();

        public abstract event EventHandler<ISearchMatchCountEventArgs> MatchCountChanged;

        public abstract event EventHandler<ISearchSelectionChangedEventArgs> SelectionChanged;

        #endregion

        #region Operations

        /// <summary>Ticks about twice a second after an operation, while a handler is attached.</summary>
        protected event EventHandler ButtonTimerEvent;

        /// <summary>
        /// Starts an operation of the engine (navigate, reload, stop): <paramref name="start"/> gets
        /// its completion source and sets false when the operation fails. Otherwise it succeeds at
        /// once with <paramref name="completesAtOnce"/>, else when the page is no longer busy; a
        /// newer operation ends it with false. Then the back-button timer (<see cref="OnButtonTimer"/>)
        /// runs again.
        /// </summary>
        protected Task<bool> StartOperation(Action<TaskCompletionSource<bool>> start, bool completesAtOnce)
        {
            TaskCompletionSource<bool> operation = new TaskCompletionSource<bool>();
            Interlocked.Exchange(ref _operation, operation)?.TrySetResult(false);
            start(operation);
            if (completesAtOnce)
                operation.TrySetResult(true);

            ButtonTimerEvent += OnButtonTimer;
            _buttonTimerTicks = 0;
            _buttonTimerContext = SynchronizationContext.Current;
            if (_buttonTimer == null)
                _buttonTimer = new System.Threading.Timer(_ => OnButtonTimerTick(), null, 500, 500);
            return operation.Task;
        }

        private void OnButtonTimerTick()
        {
            SendOrPostCallback tick = _ =>
            {
                EventHandler handler = ButtonTimerEvent;
                if (handler == null)
                {
                    _buttonTimer?.Dispose();
                    _buttonTimer = null;
                }
                else
                    handler(this, EventArgs.Empty);
            };
            if (_buttonTimerContext != null)
                _buttonTimerContext.Post(tick, null);
            else
                tick(null);
        }

        /// <summary>
        /// Reports a change of <see cref="CanGoBack"/>; detaches itself once the page is no longer
        /// busy, or after a minute.
        /// </summary>
        protected void OnButtonTimer(object sender, EventArgs e)
        {
            bool canGoBack = CanGoBack;
            if (canGoBack != _reportedCanGoBack)
            {
                _reportedCanGoBack = canGoBack;
                OnPropertyChanged(this, new PropertyChangedEventArgs(nameof(CanGoBack)));
            }
            if (!Busy || ++_buttonTimerTicks >= 120)
                ButtonTimerEvent -= OnButtonTimer;
        }

        /// <summary>Raises <see cref="DownloadModeCompleted"/>.</summary>
        protected void HostApplicationDownloadCompletedCallback(string result)
        {
            DownloadModeCompleted?.Invoke(result);
        }

        /// <summary>Stops the current navigation; the reason goes into the trace.</summary>
        protected void HttpAbortNavigation(string reason)
        {
            Log.Verbose("Aborting navigation: ", reason);
            Stop();
        }

        #endregion
    }
}
