namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Identifies the top-level window of the host that parents a logon dialog.
    /// </summary>
    public class CanvasWindowId
    {
        /// <summary>
        /// Creates the id of the window <paramref name="id"/>.
        /// </summary>
        public CanvasWindowId(string id)
        {
            Id = id;
        }

        /// <summary>The id of the window.</summary>
        public string Id { get; }

        /// <summary>
        /// Returns the id.
        /// </summary>
        public override string ToString()
        {
            return Id;
        }
    }
}
