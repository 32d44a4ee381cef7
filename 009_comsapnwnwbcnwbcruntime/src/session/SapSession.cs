/*
 * A session whose window external is created lazily, as an NwbcRuntimeWindowExternal, the first
 * time WindowExternal is read or a non-null data context is set. Subclasses can override
 * InitializeWindowExternal to create a different one. A null data context disposes and clears the
 * window external, and the next access creates a fresh instance.
 */
using System.Threading.Tasks;

using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.datacontext;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.nwbcruntime.windowexternal;

namespace com.sap.nw.nwbc.nwbcruntime.session {
    public class SapSession : Session {
        protected WindowExternalAbstract _windowExternal;

        public SapSession(Node node) : base(node) { }

        public virtual IWindowExternal WindowExternal => GetWindowExternal();

        /// <summary>
        /// Reports not dirty when no window external exists yet, and does so without creating one.
        /// </summary>
        public override Task<bool> IsDirty() {
            return _windowExternal?.IsDirty() ?? Task.FromResult(false);
        }

        public override void SetDataContext(IDataContextInternal dataContextInternal, CallbackExecutor callbackExecutor) {
            using (new Footprint(null, "dataContext=", dataContextInternal, ", CallbackExecutor=", callbackExecutor)) {
                // Unlike the side panel and Joule sessions, the context is stored even when it is
                // null.
                _dataContextInternal = dataContextInternal;

                if (dataContextInternal != null) {
                    InitializeWindowExternal();
                    // This check covers overrides of InitializeWindowExternal that leave the field
                    // unset.
                    if (_windowExternal != null) {
                        Author author = Author.ForCanvas(this);
                        _windowExternal.SetDataContext(dataContextInternal.GetComFacade(author, callbackExecutor));
                    }
                } else if (_windowExternal != null) {
                    _windowExternal.Dispose();
                    _windowExternal = null;
                }
            }
        }

        protected IWindowExternal GetWindowExternal() {
            InitializeWindowExternal();
            return _windowExternal;
        }

        protected virtual void InitializeWindowExternal() {
            if (_windowExternal == null)
                _windowExternal = new NwbcRuntimeWindowExternal(this);
        }
    }
}
