/*
 * Creates a WebView2 browser inside a plain WinForms host control, configures it and hooks its
 * events. The constructor makes the host control and starts CreateEdgeControl without awaiting it.
 * CreateEdgeControl builds the browser environment through CreateWebViewEnvironment, but only
 * while __environment is still null, and reuses it after that. It then creates the controller on
 * the host's window handle, applies profile settings and the startup script, and calls
 * RegisterEvents before raising WebViewCreated. The handlers at the end react to browser events
 * such as context menus, history changes, focus changes, script dialogs and save-as prompts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Windows.Input;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.util.win32;
using Microsoft.Web.WebView2.Core;
using Size = System.Drawing.Size;

namespace com.sap.nw.nwbc.browser.edge
{
	public partial class EdgeBrowserCtrl : SapBrowser, ICookieProvider, IRemoteInputGestureTransmitter, IScreenCaptureProvider, ICrossBrowserSupport,
		IWebBrowserCtrl, IControlWrapper, INotifyPropertyChanged, ISearchUiHandler, IWebResponseCapturer, IDownloadItemHandler, ISaveDialogRequester,
		IVisibilityRequester, IImageIconProvider, IPermissionRequester, IJavascriptDialogRequester, ISupportsExtensions, IHistoryAccess
	{
		public override event EventHandler<IOpenUrlWithTargetDispositionEventArgs> OpenUrlWithTargetDisposition;
		public override event EventHandler<ICertificateIssueEventArgs> CertificateIssue;
		public override event EventHandler<IJsBeforeUnloadEventArgs> JsBeforeUnload;
		public override event EventHandler<ISearchMatchCountEventArgs> MatchCountChanged;
		public override event EventHandler<ISearchSelectionChangedEventArgs> SelectionChanged;

		public event EventHandler<EventArgs> WebViewCreated;
		public event EventHandler<InputGestureEventArgs> RemoteInputGesture;
		public event EventHandler<EventArgs> MenuShortcut;
		public event EventHandler<EventArgs> UiBlocked;
		public event EventHandler<EventArgs> UiUnblocked;
		public event EventHandler<EventArgs> UserInteraction;
		public event EventHandler<IWebResponseReceivedEventArgs> WebResponseReceived;
		public event EventHandler<IWebResourceEventArgs> XmlWebResponseReceived;
		public event EventHandler<IDownloadItemEventArgs> BeforeDownloadStarted;
		public event EventHandler<IDownloadItemEventArgs> DownloadItemUpdated;
		public event EventHandler<ISaveDialogRequestedEventArgs> SaveDialogRequested;
		public event EventHandler<ISaveIssueEventArgs> SaveIssue;
		public event EventHandler<IOpenOrSaveDialogRequestedEventArgs> OpenOrSaveDialogRequested;
		public event EventHandler<EventArgs> VisibilityRequested;
		public event EventHandler<IPermissionEventArgs> PermissionRequested;
		public event EventHandler<IPermissionEventArgs> PermissionChanged;
		public event EventHandler<IJavascriptDialogEventArgs> JavascriptDialogRequested;
		public event EventHandler<IHistoryChangedEventArgs> HistoryChanged;

		private Dictionary<string, string> _blockedNavigations = new Dictionary<string, string>();
		private HashSet<string> _grantedNotificationPermissionOrigins = new HashSet<string>();

		/// <summary>
		/// Zoom as a percentage. CreateEdgeControl divides it by 100, so 100 gives a ZoomFactor of
		/// 1.0 and 125 gives 1.25.
		/// </summary>
		private int _opticalZoom = 100;

		// When traffic tool is enabled Edge requests pac file, which can result in authentication problems.
		//    Therefore provide this otherwise unused property of a task for clients to be able to check whether
		//    the initial navigation has been performed or not, and delay that until it has.
		private Task FirstNavigation = new Task(() => { });

		private Dictionary<int, EdgeBrowserDownloadItem> _pendingDownloads = new Dictionary<int, EdgeBrowserDownloadItem>();

		/// <summary>
		/// Set in OnLostFocus to the foreground window's handle while a search popup is opening.
		/// </summary>
		private nint _searchPopupHandle = IntPtr.Zero;

		/// <summary>
		/// The last history snapshot from OnHistoryChanged. The next snapshot is compared against
		/// it so that an unchanged history raises no event.
		/// </summary>
		private List<IHistoryEntry> _currentHistory = new List<IHistoryEntry>();

		// We use the below bool to prevent excessive calls to Focus when it is not needed!
		//    The webControl.Focus() call is necessary to shift focus into the HTML when it is focused in NWBC Desktop.
		//    However, calling that too often causes problems in the Blob Editor, where after Set focus, an immediately
		//    following Get focus call from Blob Editor, would not obtain the expected result, which is true (focus is inside BlobEditor ...)
		//    Because of this, only call Focus when it is actually necessary.
		private bool _initialFocus = true;

		private Dictionary<uint, EdgeWindowServices> _frameWindowServices = new Dictionary<uint, EdgeWindowServices>();
		private List<PermissionRequest> _requestedPermissions = new List<PermissionRequest>();
		private int _defaultFontSize = 16;

		/// <summary>
		/// The host control must exist before CreateEdgeControl starts, because the controller is
		/// created on its Handle. The creation task is stored in _creatingEdgeControl and not
		/// awaited here.
		/// </summary>
		public EdgeBrowserCtrl()
		{
			using (new Footprint<Ambits.Browser>())
			{
				_hostControl = new Control();

				if (__enableStatusTooltip) _statusTooltip = new StatusTooltip(_hostControl);

				_creatingEdgeControl = CreateEdgeControl();

				// When navigation is faster than this timeout, then hide spinner right away without delay
				Task.Delay(1).ContinueWith(previous =>
				{
					// Runs back on the dispatcher. If the web view still isn't created when this
					// runs, Busy is cleared and the change is announced. If __dispatcher is null,
					// nothing happens.
					__dispatcher?.BeginInvoke((Action)(() =>
									   {
										   if (!_webviewCreated)
										   {
											   Busy = false;
											   OnPropertyChanged(this, new PropertyChangedEventArgs("Busy"));
										   }
									   }));
				});
			}
		}

		/// <summary>
		/// The version is looked up only while the cached value is null. On any exception it caches
		/// "none", so later calls return "none" without asking again. Later calls also ignore the
		/// folder argument and return the cached value.
		/// </summary>
		public static string GetInstalledWebview2RuntimeVersion(string browserExecutableFolder)
		{
			if (_installedWebview2RuntimeVersion == null)
			{
				try
				{
					_installedWebview2RuntimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(browserExecutableFolder);
				}
				catch (Exception e)
				{
					Log<Ambits.Browser>.Verbose("No valid Webview2 runtime version found. Reason: " + e);
					_installedWebview2RuntimeVersion = "none";
				}
			}

			return _installedWebview2RuntimeVersion;
		}

		private Rectangle _previousBounds = Rectangle.Empty;

		private Dictionary<uint, CoreWebView2Frame> _frames = new Dictionary<uint, CoreWebView2Frame>();

		private bool _unNavigated = true;

		private Dictionary<string, KeyValuePair<CoreWebView2DevToolsProtocolEventReceiver, EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>>>
			_devtoolsEventReceivers = new Dictionary<string, KeyValuePair<CoreWebView2DevToolsProtocolEventReceiver, EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>>>();

		/// <summary>
		/// Works in two phases: first it checks that the folder can be created and listed, then it
		/// assigns the folder to the browser profile. If either phase fails and the path is not
		/// already __tempDownloadPath, it switches to the temp path, flags that the user should be
		/// asked on the next download, and runs itself again.
		/// </summary>
		private void ApplyDefaultDownloadPath()
		{
			using (new Footprint<Ambits.Browser>(null, ", Path=", __downloadPath))
			{
				if (__downloadPath.IsSet())
				{
					var isValid = false;

					try
					{
						var downloadPath = new DirectoryInfo(__downloadPath);

						// This throws for non-existing dirs.
						if (!downloadPath.Exists)
							downloadPath.Create();

						// This throws for invalid dirs.
						downloadPath.GetFiles();

						isValid = true;
					}
					catch (Exception e)
					{
						Log<Ambits.Browser>.Error("Invalid download path '" + __downloadPath + "'. Reason: " + e.Message);
					}

					if (isValid)
					{
						isValid = false;

						try
						{
							// When the controller or profile doesn't exist yet, nothing is
							// assigned, but the path still counts as valid.
							if (_edgeControl?.CoreWebView2?.Profile != null)
								_edgeControl.CoreWebView2.Profile.DefaultDownloadFolderPath = __downloadPath;

							isValid = true;
						}
						catch (Exception e)
						{
							Log<Ambits.Browser>.LogException(e, "Setting new default download path to '" + __downloadPath + "'.");
						}
					}

					// This check ends the recursion. On the retry the path equals
					// __tempDownloadPath, so a second failure is only logged. Example: an
					// unwritable network share fails, the temp folder is tried once, and then the
					// method stops.
					if (!isValid && (__downloadPath != __tempDownloadPath))
					{
						Log<Ambits.Browser>.Verbose(
							"Trying to fix invalid default download path by setting it to ",
							__tempDownloadPath,
							" and asking for new path when next download starts.");

						__downloadPath = __tempDownloadPath;
						__invalidDefaultDownloadPath = true;
						ApplyDefaultDownloadPath();
					}
				}
				else
					Log<Ambits.Browser>.Error("Default download path is not set.");
			}
		}

		/// <summary>
		/// The order of steps matters. The environment must exist before the controller, and the
		/// profile must exist before the download path and tracking level are set. The document
		/// script and event handlers are in place before WebViewCreated is raised and the control
		/// is shown.
		/// </summary>
		private async Task CreateEdgeControl()
		{
			_windowServices = new EdgeWindowServices(this, topLevel: true);

			if (__environment == null)
			{
				// Must be the same CoreWebView2Environment for all frames!
				var environment = await CreateWebViewEnvironment();
				__environment = environment;
			}

			// The profile name selects which browser profile of the shared environment this
			// controller uses.
			var options = __environment.CreateCoreWebView2ControllerOptions();
			options.ProfileName = __profile;
			_edgeControl = await __environment.CreateCoreWebView2ControllerAsync(_hostControl.Handle, options);

			_edgeControl.DefaultBackgroundColor = Color.White;

			_edgeControl.CoreWebView2.Profile.PreferredTrackingPreventionLevel = __trackingPreventionLevel;

			ApplyDefaultDownloadPath();

			Log<Ambits.Browser>.Verbose("Applying ScriptToExecuteOnDocumentCreated.");
			// The settings script is placed in front of the default script, and the combined text
			// runs at the creation of every new document.
			_scriptToExecuteOnDocumentCreated = SettingsScript + DefaultScriptToExecuteOnDocumentCreated;
			await _edgeControl.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(_scriptToExecuteOnDocumentCreated);

			// Default dialogs are turned off only if someone has subscribed to
			// JavascriptDialogRequested at this point. OnScriptDialogOpening then passes each
			// dialog on to those subscribers.
			if (JavascriptDialogRequested != null)
				_edgeControl.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;

			RegisterEvents();

			OnWebViewCreated();
			_edgeControl.IsVisible = true;
			// Fills the host's current client area. This sets the starting size only.
			_edgeControl.Bounds = new Rectangle(0, 0, _hostControl.Width, _hostControl.Height);
			_edgeControl.NotifyParentWindowPositionChanged();

			// Example: with _opticalZoom at 150 this gives 1.5, which is assigned only if it
			// differs from the controller's current factor.
			double currentOpticalZoom = _opticalZoom / 100.0;
			if (currentOpticalZoom != _edgeControl.ZoomFactor)
				_edgeControl.ZoomFactor = currentOpticalZoom;

			IconImageRepository.Instance.RegisterImageIconProvider(this);

			// An optional pause, in milliseconds, before the creation task completes.
			if (__delayQueuedCommandProcessing > 0)
			{
				Log<Ambits.Browser>.Verbose("Delaying queued command processing for " + __delayQueuedCommandProcessing + "ms.");
				await Task.Delay(TimeSpan.FromMilliseconds(__delayQueuedCommandProcessing));
			}
		}

		/// <summary>
		/// Builds the browser's command line, resolves the cache folder and returns the environment
		/// creation task without awaiting it.
		/// </summary>
		private Task<CoreWebView2Environment> CreateWebViewEnvironment()
		{
			// Passing an empty string to the Win32 SetDllDirectory removes the current directory
			// from the DLL search path.
			Native.SetDllDirectory("");

			var remoteDebuggingSwitch = "--remote-debugging-port=";
			var ignoreCertificateErrorsSwitch = "--ignore-certificate-errors";
			var disablePromptOnRepostSwitch = "--disable-prompt-on-repost";

			if (__commandlineArgs.IsSet())
			{
				// Remove the remote debugging port switch above, since generic command line switches argument can
				// have been used I.e., for Reporting iView, to break a loop when restarting browser due to local storage singleton check.
				int index = __commandlineArgs.IndexOf(remoteDebuggingSwitch);
				if (index >= 0)
				{
					var i = index + remoteDebuggingSwitch.Length;
					while (i < __commandlineArgs.Length)
					{
						var c = __commandlineArgs[i];
						if (c < '0' || c > '9')
							break;
						i++;
					}
					var s = __commandlineArgs.Substring(index, i - index);
					Log<Ambits.Browser>.Verbose("Removing remote debugging switch from generic Edge command line switches: " + s);
					__commandlineArgs = __commandlineArgs.Replace(s, "");
				}

				// Taken out of the generic switches; it is added back only when
				// __ignoreCertificateErrors is set.
				if (__commandlineArgs.Contains(ignoreCertificateErrorsSwitch))
				{
					Log<Ambits.Browser>.Verbose("Removing 'ignore certificate errors' switch from generic Edge command line switches.");
					__commandlineArgs = __commandlineArgs.Replace(ignoreCertificateErrorsSwitch, "");
				}

				Log<Ambits.Browser>.Verbose("Applying Edge command line switches: " + __commandlineArgs);
			}

			var args = __commandlineArgs;

			// The port comes back only from the dedicated setting. For example, port 9222 appends
			// "--remote-debugging-port=9222".
			if (__remoteDebuggingPort > 0)
			{
				if (args.IsSet())
					args += " " + remoteDebuggingSwitch + __remoteDebuggingPort;
				else
					args = remoteDebuggingSwitch + __remoteDebuggingPort;

				Log<Ambits.Browser>.Verbose("Applying remote debugging port switch: " + remoteDebuggingSwitch + __remoteDebuggingPort);
			}

			if (__ignoreCertificateErrors)
			{
				if (args.IsSet())
					args += " " + ignoreCertificateErrorsSwitch;
				else
					args = ignoreCertificateErrorsSwitch;

				Log<Ambits.Browser>.Verbose("Applying 'ignore certificate errors' switch: " + ignoreCertificateErrorsSwitch);
			}

			// Makes sure the repost switch is present exactly once, whether or not other arguments
			// exist.
			if (args.IsSet() && !args.Contains(disablePromptOnRepostSwitch))
				args += " " + disablePromptOnRepostSwitch;
			else if (!args.IsSet())
				args = disablePromptOnRepostSwitch;

			var cacheManagerTask = CacheManagerFactory.AwaitInitEdgeCache();
			// Blocks the calling thread until the cache manager has finished and returned its
			// folder.
			cacheManagerTask.Wait();
			var edgeCacheDirectory = cacheManagerTask.Result;

			try
			{
				UpdateEdgeSettings(edgeCacheDirectory);

				var cachefolderInfo = new DirectoryInfo(edgeCacheDirectory);

				// Walks up the folder tree to the first folder named "Edge", ignoring case.
				// Example: a cache folder of C:\x\Edge\Cache gives C:\x\Edge\temp. If no ancestor
				// is named Edge, the walk stops at the root.
				while ((!cachefolderInfo.Name.Equals("Edge", StringComparison.InvariantCultureIgnoreCase))
					   && (cachefolderInfo.Parent != null))
					cachefolderInfo = cachefolderInfo.Parent;

				__tempDownloadPath = Path.Combine(cachefolderInfo.FullName, "temp");
			}
			catch (Exception e)
			{
				Log<Ambits.Browser>.LogException(e, "UpdateEdgeSettings");
			}

			var customSchemeRegistrations = new List<CoreWebView2CustomSchemeRegistration>();
			var allowedOrigins = new List<string>();
			allowedOrigins.Add("NWBC.exe");
			// Registers the "res" scheme as secure, with NWBC.exe as its only allowed origin.
			customSchemeRegistrations.Add(new CoreWebView2CustomSchemeRegistration("res")
			{
				TreatAsSecure = true,
				AllowedOrigins = allowedOrigins
			});

			// The constructor arguments are, in order: browser arguments, UI language, no target
			// version, single sign-on with the OS primary account turned on, and the custom
			// schemes.
			var options = new CoreWebView2EnvironmentOptions(args, __edgeUiLanguage, null, true, customSchemeRegistrations);
			options.AreBrowserExtensionsEnabled = __enableBrowserExtensions;
			return CoreWebView2Environment.CreateAsync(__browserExecutableFolder, edgeCacheDirectory, options);
		}

		/// <summary>
		/// Does nothing until CoreWebView2 exists. Each call subscribes the handlers again, so a
		/// second call would make every handler fire twice.
		/// </summary>
		private void RegisterEvents()
		{
			using (new Footprint<Ambits.Browser>())
			{
				if (_edgeControl?.CoreWebView2 != null)
				{
					_edgeControl.CoreWebView2.NavigationStarting += OnNavigationStarting;
					_edgeControl.CoreWebView2.FrameNavigationStarting += OnFrameNavigationStarting;
					_edgeControl.CoreWebView2.ContentLoading += OnContentLoading;
					_edgeControl.CoreWebView2.DocumentTitleChanged += OnDocumentTitleChanged;
					_edgeControl.CoreWebView2.NavigationCompleted += OnNavigationComplete;
					// NavigationCompleted has two separate handlers, which run in the order they
					// were added.
					_edgeControl.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
					_edgeControl.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
					_edgeControl.CoreWebView2.ProcessFailed += OnProcessFailed;
					_edgeControl.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
					_edgeControl.CoreWebView2.WebResourceRequested += OnWebResourceRequested;
					_edgeControl.CoreWebView2.WindowCloseRequested += OnWindowCloseRequested;
					_edgeControl.CoreWebView2.WebResourceResponseReceived += OnWebResponseReceived;
					_edgeControl.CoreWebView2.FrameCreated += OnFrameCreated;
					_edgeControl.CoreWebView2.DownloadStarting += OnDownloadStarting;
					_edgeControl.CoreWebView2.ClientCertificateRequested += OnClientCertificateRequested;
					_edgeControl.CoreWebView2.SourceChanged += OnSourceChanged;
					_edgeControl.CoreWebView2.DOMContentLoaded += OnDOMContentLoaded;
					_edgeControl.CoreWebView2.FaviconChanged += OnFaviconChanged;
					_edgeControl.CoreWebView2.PermissionRequested += OnPermissionRequested;
					_edgeControl.CoreWebView2.SaveAsUIShowing += OnSaveAsUIShowing;
					_edgeControl.CoreWebView2.ScriptDialogOpening += OnScriptDialogOpening;
					_edgeControl.CoreWebView2.HistoryChanged += OnHistoryChanged;
					_edgeControl.CoreWebView2.StatusBarTextChanged += OnStatusBarTextChanged;
					_edgeControl.CoreWebView2.ContextMenuRequested += OnContextMenuRequested;
					_edgeControl.AcceleratorKeyPressed += OnAcceleratorKeyPressed;
					_edgeControl.MoveFocusRequested += OnMoveFocusRequested;
					_edgeControl.ZoomFactorChanged += OnZoomFactorChanged;
					_edgeControl.LostFocus += OnLostFocus;
					_edgeControl.GotFocus += OnGotFocus;
					_hostControl.SizeChanged += OnSizeChanged;
					// GotFocus is handled for both the browser controller and the host control,
					// and both simply reset the modifier keys.
					_hostControl.GotFocus += OnGotFocus;
					_hostControl.Paint += OnPaint;

					_edgeControl.AllowExternalDrop = true;
				}
			}
		}

		/// <summary>
		/// For the Joule web client, removes the first menu item named "reload" and stops. All
		/// other menus are left as they are.
		/// </summary>
		private void OnContextMenuRequested(object sender, CoreWebView2ContextMenuRequestedEventArgs e)
		{
			if (_isJouleWebClient)
			{
				var menuItems = e.MenuItems;
				for (int i = 0; i < menuItems.Count; i++)
				{
					if (menuItems[i].Name == "reload")
					{
						menuItems.RemoveAt(i);
						return;
					}
				}
			}
		}

		private void OnPaint(object sender, PaintEventArgs e)
		{
			// A host paint is taken as a sign that there is content available to capture.
			_hasCapturableContent = true;
		}

		private void OnStatusBarTextChanged(object sender, object e)
		{
			// The status text is shown only when a status tooltip exists.
			if (_statusTooltip == null)
				return;

			using (new Footprint<Ambits.Browser>(null, " StatusbarText=", _edgeControl.CoreWebView2.StatusBarText))
				_statusTooltip.Message = _edgeControl.CoreWebView2.StatusBarText;
		}

		/// <summary>
		/// Skipped when there are no subscribers. Otherwise it asks DevTools for the navigation
		/// history and builds entries from the JSON. An entry is skipped if it lacks any of id,
		/// title, transitionType, url or userTypedURL. The handler is async void, so every
		/// exception is caught here.
		/// </summary>
		private async void OnHistoryChanged(object sender, object e)
		{
			using (new Footprint<Ambits.Browser>())
			{
				if (HistoryChanged == null)
					return;

				try
				{
					string resultValue = await _edgeControl.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.getNavigationHistory", "{}");

					var json = resultValue;
					var doc = JsonDocument.Parse(json);
					var root = doc.RootElement;
					if (root.TryGetProperty("currentIndex", out var current) && root.TryGetProperty("entries", out var entries))
					{
						var currentHistory = new List<IHistoryEntry>();
						var currentHistoryIndex = current.GetInt32();

						foreach (var entry in entries.EnumerateArray())
						{
							if (entry.TryGetProperty("id", out var id) &&
								entry.TryGetProperty("title", out var title) &&
								entry.TryGetProperty("transitionType", out var transitionType) &&
								entry.TryGetProperty("url", out var url) &&
								entry.TryGetProperty("userTypedURL", out var userTypedURL))
							{
								var entryId = id.GetInt32();
								var entryTitle = title.GetString();
								var entryTransitionType = transitionType.GetString();
								var entryUrl = url.GetString();
								var entryUserTypedURL = userTypedURL.GetString();

								HistoryEntry edgeHistoryEntry = new HistoryEntry(entryId, entryTransitionType, entryTitle, entryUrl, entryUserTypedURL);
								currentHistory.Add(edgeHistoryEntry);
							}
						}

						// The event is raised only when something differs. Example: the same index
						// and ids with one changed title still raises it, but a changed URL with
						// the same ids and titles does not.
						if ((currentHistoryIndex == _currentHistoryIndex) && (currentHistory.Count == _currentHistory.Count))
						{
							if (currentHistory.Select(entry => entry.Id).SequenceEqual(_currentHistory.Select(entry => entry.Id)) &&
								currentHistory.Select(entry => entry.Title).SequenceEqual(_currentHistory.Select(entry => entry.Title)))
							{
								Log<Ambits.Browser>.Verbose("History did not change.");
								return;
							}
						}

						_currentHistory = currentHistory;
						_currentHistoryIndex = currentHistoryIndex;

						Log<Ambits.Browser>.Verbose("History changed: " + resultValue);

						HistoryChanged?.Invoke(this, new HistoryChangedEventArgs(_currentHistoryIndex, _currentHistory));
					}
				}
				catch (Exception ex)
				{
					// These two exception types end the handler without logging. Any other
					// exception is logged.
					if ((ex is ArgumentException) || (ex is COMException))
						return;

					Log<Ambits.Browser>.LogException(ex, "EdgeBrowserCtrl.CallDevToolsProtocolMethodAsync(\"Page.getNavigationHistory\", \"{}\")");
				}
			}
		}

		private void OnLostFocus(object sender, object e)
		{
			// The modifier keys are cleared on every focus change, so no held modifier survives
			// the focus moving.
			_modifierKeys = ModifierKeys.None;
			// While a search popup is opening, the window that takes the foreground is recorded as
			// the popup. The flag is then cleared so this happens only once per opening.
			if (_searchPopupOpening)
			{
				_searchPopupHandle = new IntPtr(Native.GetForegroundWindow());
				_searchPopupOpening = false;
			}
		}

		private void OnGotFocus(object sender, object e)
		{
			_modifierKeys = ModifierKeys.None;
		}

		private void OnScriptDialogOpening(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
		{
			using (new Footprint<Ambits.Browser>(null, " Uri=", e.Uri, ", Kind=", e.Kind, ", Message=", e.Message, ", DefaultText=", e.DefaultText))
			{
				// With subscribers, the decision is left to them through
				// EdgeJavascriptDialogEventArgs. Without subscribers, the dialog is accepted at
				// once.
				if (JavascriptDialogRequested != null)
				{
					var args = new EdgeJavascriptDialogEventArgs(this, e);
					JavascriptDialogRequested(this, args);
				}
				else
					e.Accept();
			}
		}

		/// <summary>
		/// The built-in save-as dialog is always suppressed, and _isSaveAsDownload is set for the
		/// download handling that follows.
		/// </summary>
		private void OnSaveAsUIShowing(object sender, CoreWebView2SaveAsUIShowingEventArgs e)
		{
			using (new Footprint<Ambits.Browser>(null, " Kind=", e.Kind, ", Mimetype=", e.ContentMimeType, ", FilePath=", e.SaveAsFilePath))
			{
				// This can be the case when an attachment is dowloaded. Since we treat MimeTypes (Magic numbers) specially, this is the response to that.
				_isSaveAsDownload = true;
				e.SuppressDefaultDialog = true;
			}
		}
	}
}
