/*
 * A session for a Joule application node that creates its JouleWindowExternal in the constructor
 * and hands each non-null data context to it. Passing a null data context disposes and drops that
 * window external but leaves the stored data context as it was.
 */
using System.Web;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.nwbcruntime.windowexternal;
using com.sap.nw.nwbc.model.api.datacontext;

namespace com.sap.nw.nwbc.nwbcruntime.session {
    internal class JouleSession : Session {
		private JouleWindowExternal _windowExternal;
		private IDataContextInternal _dataContextInternal;

		public JouleSession(Node jouleApp, IEpcmApi epcm, ILShapeApi lsapi) : base(jouleApp) {
			_windowExternal = new JouleWindowExternal(this, epcm, lsapi);
        }

		public IWindowExternal WindowExternal => _windowExternal;
		public override IDataContextInternal DataContextInternal => _dataContextInternal;

		public override void SetDataContext(IDataContextInternal dataContextInternal, CallbackExecutor callbackExecutor)
		{
			using (new Footprint(null, "dataContext=", dataContextInternal, ", CallbackExecutor=", callbackExecutor))
			{
				if (null != dataContextInternal)
				{
					_dataContextInternal = dataContextInternal;
					// The COM facade is requested with an Author built from this session's Node
					// via ForJoule, together with the given callback executor.
					Author author = Author.ForJoule(Node);
					_windowExternal.SetDataContext(dataContextInternal.GetComFacade(author, callbackExecutor));
				}
				else if (null != _windowExternal)
				{
					_windowExternal.Dispose();
					_windowExternal = null;
				}
			}
		}		
	}
}
