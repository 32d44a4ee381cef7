using com.sap.nw.nwbc.model.api.windowexternal;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Events between the sessions of the host.
    /// </summary>
    public interface ISessionContextEvents
    {
        /// <summary>
        /// Sets <paramref name="openerWindowExternal"/> to the window.external object of the session
        /// <paramref name="id"/> when the host knows it; otherwise leaves it.
        /// </summary>
        void EvGetOpenerWindowExternal(SessionId id, ref IWindowExternal openerWindowExternal);
    }
}
