/*
 * A sealed session for a side panel application that creates its SidePanelWindowExternal up front.
 * It passes each non-null data context to that window external as a COM facade authored for the
 * side panel node. A null data context disposes and clears the window external but keeps the
 * stored context.
 */
using System;

using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.nwbcruntime.windowexternal;
using com.sap.nw.nwbc.model.api.datacontext;

namespace com.sap.nw.nwbc.nwbcruntime.session {
	public sealed class SidePanelSession : Session {
		private SidePanelWindowExternal _windowExternal;
		private IDataContextInternal _dataContextInternal;

		public SidePanelSession(Node sidepanelApp, IEpcmApi epcm, ILShapeApi lsapi) : base(sidepanelApp) {
			_windowExternal = new SidePanelWindowExternal(this, epcm, lsapi);
        }

		/// <summary>
		/// True only when the active connection is an FLP connection and the node is not
		/// SidepanelAiIntegrated. A missing connections registry or active connection yields false,
		/// because the lifted comparison with null is false.
		/// </summary>
		public bool IsFlpContent => (RuntimeServices.Connections?.ActiveConnection?.Type == ConnectionType.FLP && !Node.CanvAppType.Equals(CanvasAppType.SidepanelAiIntegrated));

		public IWindowExternal WindowExternal => _windowExternal;
		public override IDataContextInternal DataContextInternal => _dataContextInternal;

		public override void SetDataContext(IDataContextInternal dataContextInternal, CallbackExecutor callbackExecutor)
		{
			using(new Footprint(null, "dataContext=", dataContextInternal, ", CallbackExecutor=", callbackExecutor))
			{
				if (null != dataContextInternal)
				{
					_dataContextInternal = dataContextInternal;
					Author author = Author.ForSidepanel(Node);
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
