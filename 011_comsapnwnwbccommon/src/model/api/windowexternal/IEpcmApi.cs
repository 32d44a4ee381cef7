namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// Page eventing of a window.external object (window.external.epcm).
    /// </summary>
    public interface IEpcmApi
    {
        /// <summary>The window.external object the eventing belongs to.</summary>
        WindowExternalAbstract WindowExternal { get; set; }

        /// <summary>
        /// Delivers an event raised for the openers of a window to this window's subscribers.
        /// </summary>
        void receiveOpenerEvent(string nameSpace, string name, object parameters, string sourceId);

        /// <summary>
        /// Delivers the event that an opener event names ("namespace&amp;name") to this window's
        /// subscribers; an empty namespace or name delivers nothing.
        /// </summary>
        void receiveOriginalOpenerEvent(string nameSpace, string name, object parameters, object sourceId);

        void Dispose();
    }
}
