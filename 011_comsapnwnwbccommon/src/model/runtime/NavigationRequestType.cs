namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The kind of a <see cref="NavigationResolvingRequest"/>.
    /// </summary>
    public enum NavigationRequestType
    {
        /// <summary>A navigation target (<see cref="NavTargetResolvingRequest"/>).</summary>
        NavTarget,
        /// <summary>An object-based navigation (<see cref="OBNResolvingRequest"/>).</summary>
        NavTargetOrSapSystemObjectWithoutParameter,
    }
}
