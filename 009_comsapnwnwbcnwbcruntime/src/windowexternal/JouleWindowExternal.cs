/*
 * Builds the window.external object that scripts see for one Joule session. It bundles an EPCM
 * API, an L-shape API and a data context. The constructor links both APIs back to this object.
 * SetDataContext supplies the data context afterwards, and Dispose releases all three.
 * getShellApiOnce hands out at most one clone of the shell API, then switches Enabled off so later
 * calls get null.
 */
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.implementation;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using com.sap.nw.nwbc.extension_api.datacontext;

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
    /*
     * ClassInterface attribute explicitly required to expose functions to VBS
     */
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JouleWindowExternal : JouleWindowExternalAbstract
    {
        [ComVisible(false)]
        private IEpcmApi _epcm;

        [ComVisible(false)]
        private ILShapeApi _lsapi;

        [ComVisible(false)]
        private IDataContext _dataContext;

        [ComVisible(false)]
        private Session _correspondingSession;

        [ComVisible(false)]
        private IShellApi _shellApi;

        [ComVisible(false)]
        private IJsConsole _console;

        [ComVisible(false)]
        private static int __instanceCounter;
        [ComVisible(false)]
        private readonly int _instanceNumber;

        internal JouleWindowExternal(Session correspondingSession, IEpcmApi epcm, ILShapeApi lsapi)
        {
            // Interlocked keeps numbers unique across threads; the first instance gets 1, the next
            // 2, and so on.
            _instanceNumber = Interlocked.Increment(ref __instanceCounter);
            Enabled = true;
            _epcm = epcm;
            _lsapi = lsapi;
            _shellApi = null;
            // Only the concrete LShapeApi has a WindowExternal back-reference, so other ILShapeApi
            // implementations stay unlinked.
            if (_lsapi is LShapeApi)
                ((LShapeApi)_lsapi).WindowExternal = this;
            // epcm must not be null, because this assignment dereferences it.
            _epcm.WindowExternal = this;
            _correspondingSession = correspondingSession;
            _console = null;
        }

        [ComVisible(false)]
        public override Session Session { get { return _correspondingSession; } }

        [ComVisible(false)]
        public override void Dispose()
        {
            using (new Footprint())
            {
                // Clears the EPCM back-reference to this object before that API is disposed.
                // Dispose expects SetDataContext to have supplied a non-null context and is meant
                // to run once, because every field it uses is nulled afterwards.
                _epcm.WindowExternal = null;
                _epcm.Dispose(); _epcm = null;
                _lsapi.Dispose(); _lsapi = null;
                _dataContext.Dispose(); _dataContext = null;
                _correspondingSession = null;
            }
        }

        public override IShellApi getShellApiOnce()
        {
            // After one clone has been handed out, Enabled is false and every later call returns
            // null.
            if (!IsEnabled())
                return null;

            IShellApi res = null;
            if (_shellApi != null)
            {
                // Callers get a clone rather than the stored instance. Enabled only turns off when
                // a clone was actually produced.
                res = (IShellApi)_shellApi.Clone();
                Enabled = false;
            }
            return res;
        }

        [ComVisible(false)]
        public override IShellApi getPrivateShellApi()
        {
            // Returns the stored instance itself and bypasses the one-time Enabled gate.
            return _shellApi;
        }

        [ComVisible(true)]
        public override IEpcmApi getPrivateEpcm()
        {
            // The Footprint scope traces the call, tagged with this instance's ToString, around
            // the return.
            using (new Footprint(null, " window.external=", ToString()))
            {
                return _epcm;
            }
        }

        public override IJsConsole console { get { return _console; } }

        public override String ToString()
        {
            return nameof(JouleWindowExternal) + "#" + _instanceNumber.ToString();
        }

        /// <summary>
        /// These DispIds fix the dispatch numbers that script callers bind to.
        /// </summary>
        [DispId(1)]
        public override IDataContext DataContext { get { return _dataContext; } }

        [DispId(200)]
        public override IEpcmApi epcm { get { return _epcm; } }

        [DispId(201)]
        public override ILShapeApi lsapi { get { return _lsapi; } }

        [DispId(202)]
        public override IInternalApi Intapi
        {
            get
            {
                // Scripts always get null here, and each access logs a warning.
                Log.Warn("Unsupported access to JouleWindowExternal.Intapi");
                return null;
            }
        }

        [ComVisible(false)]
        internal void SetDataContext(IDataContext context)
        {
            _dataContext = context;
        }
    }
}
