using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
    public abstract class SidePanelWindowExternalAbstract : WindowExternalAbstract
    {
        protected SidePanelWindowExternalAbstract()
        {
        }
    }
    
    /// <summary>
    /// Represents the windows.external object
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SidePanelWindowExternal : SidePanelWindowExternalAbstract
    {
        [ComVisible(false)]
        private IEpcmApi _epcm = null;
        [ComVisible(false)]
        private ILShapeApi _lsapi = null;
        [ComVisible(false)]
        private IDataContext _dataContext;
        [ComVisible(false)]
        private Session _correspondingSession;
        [ComVisible(false)]
        private IShellApi _shellApi = null;
        [ComVisible(false)]
        private IJsConsole _console;

        [ComVisible(false)]
        private static int __instanceCounter = 0;
        [ComVisible(false)]
        private readonly int _instanceNumber;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="correspondingSession">the session for context information</param>
        /// <param name="epcm">the navigation object</param>
        /// <param name="lsapi">the application integration object</param>
        internal SidePanelWindowExternal(Session correspondingSession, IEpcmApi epcm, ILShapeApi lsapi)
        {
            // Interlocked keeps the numbers unique even when instances are created on different
            // threads; the first instance gets 1.
            _instanceNumber = Interlocked.Increment(ref __instanceCounter);

            Enabled = true;

            _epcm = epcm;
            _lsapi = lsapi;
            _shellApi = null;

            // The back reference is set only on the concrete LShapeApi type; other ILShapeApi
            // implementations never learn of this object.
            if (_lsapi is LShapeApi)
                ((LShapeApi)_lsapi).WindowExternal = this;

            // The epcm argument must not be null, because it is dereferenced here without a check.
            _epcm.WindowExternal = this;
            _correspondingSession = correspondingSession;
            _console = null;
        }

        /// <summary>
        /// The Session Info
        /// </summary>
        [ComVisible(false)] 
        public override Session Session
        {
            get { return _correspondingSession; }
        }

        /// <summary>
        /// Dispose Object
        /// </summary>
        [ComVisible(false)] 
        public override void Dispose()
        {
            using (new Footprint())
            {
                // The back reference is cleared before disposing, so the disposed epcm no longer
                // points at this object.
                _epcm.WindowExternal = null;
                _epcm.Dispose();
                _epcm = null;

                _lsapi.Dispose();
                _lsapi = null;

                // SetDataContext must have been called before Dispose, because _dataContext is
                // dereferenced without a null check.
                _dataContext.Dispose();
                _dataContext = null;
                _correspondingSession = null;
            }
        }

        /// <summary>
        /// returns the shellAPI object and gives up its ownership
        /// </summary>
        /// <returns>the shellAPI object</returns>
        public override IShellApi getShellApiOnce()
        {
            // Once a copy has been handed out, Enabled is false and later calls return null, so at
            // most one caller gets the shell API.
            if (!IsEnabled())
                return null;

            IShellApi shellApi = null;
            if (_shellApi != null)
            {
                // The caller gets a clone, so the private instance stays with this object.
                shellApi = (IShellApi)_shellApi.Clone();
                // Enabled is cleared only when something was actually handed out; while _shellApi
                // is null, repeated calls keep returning null without disabling.
                Enabled = false;
            }

            return shellApi;
        }

        /// <summary>
        ///  The Shell API
        /// </summary>
        /// <returns>the shell api</returns>
        [ComVisible(false)]
        public override IShellApi getPrivateShellApi()
        {
            return _shellApi;
        }

        /// <summary>
        /// Returns the epcm object.
        /// </summary>
        /// <returns>Epcm of the current tab</returns>
        [ComVisible(true)]
        public override IEpcmApi getPrivateEpcm()
        {
            using (new Footprint(null, " window.external=", ToString()))
            {
                return _epcm;
            }
        }

        /// <summary>
        /// The java script console instance
        /// </summary>
        public override IJsConsole console {
            get { return _console; }
        }

        /// <summary>
        /// returns the class+instance information
        /// </summary>
        /// <returns>class+instance information</returns>
        public override string ToString()
        {
            string classInstance = "SidePanelWindowExternal#" + _instanceNumber;
            return classInstance;
        }

        #region dispId access
        /// <summary>
        /// returns the data context object
        /// </summary>
        [DispId(1)] 
		public override IDataContext DataContext
        {
            get { return _dataContext; }
        }

        /// <summary>
        /// returns the EPCM object
        /// </summary>
        [DispId(100)] 
        public override IEpcmApi epcm
        {
            get { return _epcm; }
        }

        /// <summary>
        /// returns the LSAPI object
        /// </summary>
        [DispId(101)] 
        public override ILShapeApi lsapi
        {
            get { return _lsapi; }
        }

        /// <summary>
        /// returns the Internal API object (not supported anymore)
        /// </summary>
        [DispId(102)] 
        public override IInternalApi Intapi
        {
            get
            {
                // The property stays in place so its dispatch id 102 remains resolvable for
                // scripts, but it always returns null.
                Log.Warn("Unsupported access to SidePanelWindowExternal.Intapi");
                return null;
            }
        }

        #endregion

        /// <summary>
        /// SetDataContext is hidden from COM so script cannot replace the data context.
        /// </summary>
        [ComVisible(false)] 
        internal void SetDataContext(IDataContext context)
        {
            _dataContext = context;
        }
    }
}
