namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A connection to another backend, opened from the primary connection for an application.
    /// </summary>
    public interface ISecondaryConnection
    {
        /// <summary>The kind of application that opened the connection.</summary>
        CanvasAppType StartingAppType { get; }
    }
}
