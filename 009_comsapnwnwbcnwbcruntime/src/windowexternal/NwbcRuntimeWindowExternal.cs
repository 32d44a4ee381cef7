/*
 * Implements the main COM-visible window.external object for a session. The constructor creates
 * the L-shape API first and passes it into the EPCM, internal and shell APIs. It then points the
 * L-shape and EPCM APIs back at this object. With a null session, only the L-shape API exists. The
 * lsapi, Intapi and DataContext getters return null once Enabled is off; getShellApiOnce switches
 * it off after handing out its single clone. Dispose releases the L-shape API before the others.
 */
using System;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.session;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.api.windowexternal.implementation;
using System.Runtime.InteropServices;
using System.Threading;

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("CD3BAB9C-12A6-4136-935F-F768F3D8F50B")]
    [ComVisible(true)]
    public class NwbcRuntimeWindowExternal : WindowExternalAbstract
    {
        // Must be initialized BEFORE _epcm and _intapi
        private MainLShapeApi _lsapi = new MainLShapeApi();

        /// <summary>
        /// Stays null when the constructor gets no session; the epcm getter returns it without
        /// checking Enabled.
        /// </summary>
        private IEpcmApi _epcm;
        private IInternalApi _intapi;
        private IJsConsole _console;

        [ComVisible(false)]
        private IShellApi _shellApi;

        [ComVisible(false)]
        private static int _instanceCounter;
        [ComVisible(false)]
        protected readonly int _instanceNumber;

        private Session _correspondingSession;

        public NwbcRuntimeWindowExternal(SapSession session)
        {
            Enabled = true;
            // Interlocked keeps the count unique across threads, so the third instance prints as
            // "NwbcRuntimeWindowExternal#3".
            _instanceNumber = Interlocked.Increment(ref _instanceCounter);
            // With a null session, only the flag, the number and _lsapi are set. epcm, console,
            // Session and the shell APIs then return null.
            if (session != null)
            {
                _correspondingSession = session;
                // The EPCM API gets the full feature set and runs script through the session's own
                // executor.
                _epcm = new MainEpcmApi(_lsapi, EpcmApi.Features.Full, session.ScriptExecutor);
                _intapi = new InternalApi(_lsapi, session);
                _lsapi.WindowExternal = this;
                _epcm.WindowExternal = this;
                _shellApi = new ShellApi(_lsapi, session);
                _console = new com.sap.nw.nwbc.model.api.windowexternal.implementation.JsConsole();
            }
        }

        [ComVisible(false)]
        public override void Dispose()
        {
            using (new Footprint())
            {
                // Must be disposed before _epcm and _intapi
                if (_lsapi != null)
                {
                    // The null checks here let Dispose run twice, or after a session-less
                    // construction, without throwing.
                    _lsapi.Dispose();
                    _lsapi = null;
                }

                if (_epcm != null)
                {
                    _epcm.Dispose();
                    _epcm = null;
                }

                if (_intapi != null)
                {
                    _intapi.Dispose();
                    _intapi = null;
                }

                // _dataContext is inherited from the base class; it is disposed only if something
                // assigned it.
                if (_dataContext != null)
                {
                    _dataContext.Dispose();
                    _dataContext = null;
                }

                if (_shellApi != null)
                {
                    _shellApi.Dispose();
                    _shellApi = null;
                }

                _correspondingSession = null;
                _console = null;
            }
        }

        public override IShellApi getShellApiOnce()
        {
            // The null-conditional chain keeps the trace from throwing when the session or its
            // node is missing.
            using (new Footprint(null, "enabled=", Enabled, " window.external=", ToString(), " session.Node=", _correspondingSession?.Node?.ToString()))
            {
                // After a successful clone, Enabled is false, so a second call returns null.
                if (!IsEnabled())
                    return null;

                IShellApi tmp = null;
                if (_shellApi != null)
                {
                    // A clone is returned so the caller cannot alter the stored shell API. Enabled
                    // only drops when a clone exists.
                    tmp = (IShellApi)_shellApi.Clone();
                    Log.Verbose("cloning IShellApi object.");
                    Enabled = false;
                }
                return tmp;
            }
        }

        [ComVisible(false)]
        public override IShellApi getPrivateShellApi()
        {
            // Used internally; returns the stored instance without the Enabled gate or any
            // cloning.
            return _shellApi;
        }

        [ComVisible(true)]
        public override IEpcmApi getPrivateEpcm()
        {
            using (new Footprint(null, " window.external=", ToString()))
            {
                return _epcm;
            }
        }

        public override IJsConsole console { get { return _console; } }

        public override String ToString()
        {
            return nameof(NwbcRuntimeWindowExternal) + "#" + _instanceNumber.ToString();
        }

        [DispId(1)]
        public String help { get { return "NwbcRuntime implementation"; } }

        [DispId(100)]
        public override IEpcmApi epcm { get { return _epcm; } }

        [DispId(101)]
        public override ILShapeApi lsapi
        {
            get
            {
                // Scripts lose access to the L-shape API once the one-time shell API clone has
                // been taken.
                if (!IsEnabled())
                    return null;

                return _lsapi;
            }
        }

        /// <summary>
        /// Exposes the field to the base class without the Enabled gate that the public lsapi
        /// getter applies.
        /// </summary>
        protected override ILShapeApi OwnLShapeApi => _lsapi;

        [DispId(102)]
        public override IInternalApi Intapi
        {
            get
            {
                // Same gate as lsapi: null after the shell API clone has been handed out.
                if (!IsEnabled())
                    return null;

                return _intapi;
            }
        }

        [DispId(110)]
        public void AddFavorite(String url, String title = null)
        {
            Log.Debug("NwbcRuntimeWindowExternal: AddFavorite method with parameters url='" + (url ?? "[NULL]") +
            "', title='" + (title ?? "[NULL]") + "'");

            if (CurrentUrl != null)
                throw new RuntimeTodoException(CurrentUrl);

            throw new RuntimeTodoException();
        }

        [DispId(111)]
        public int AddToFavoritesBar([In] String url, [In] String title, Object type = null)
        {
            Log.Debug("NwbcRuntimeWindowExternal: AddFavoriteBar method with parameters url='" + (url ?? "[NULL]") +
            "', title='" + (title ?? "[NULL]") + "', type='" + (type ?? "[NULL]") + "'");

            if (CurrentUrl != null)
                throw new RuntimeTodoException(CurrentUrl);

            throw new RuntimeTodoException();
        }

        [DispId(112)]
        public override IDataContext DataContext
        {
            get
            {
                // Hidden once Enabled is false, like lsapi and Intapi.
                if (!IsEnabled())
                    return null;

                return _dataContext;
            }
        }

        [ComVisible(false)]
        public override Session Session { get { return _correspondingSession; } }

        [ComVisible(false)]
        internal String CurrentUrl
        {
            get
            {
                // Walks from the session to its node to the URL, returning null at the first
                // missing link instead of throwing.
                if (_correspondingSession != null && _correspondingSession.Node != null &&
                    _correspondingSession.Node.Url != null)
                {
                    return _correspondingSession.Node.Url;
                }
                return null;
            }
        }
    }
}
