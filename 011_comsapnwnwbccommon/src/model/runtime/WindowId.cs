namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The name of the window a navigation opens in (the name a page gives to <c>window.open</c>).
    /// </summary>
    public class WindowId
    {
        /// <summary>
        /// Creates the window name <paramref name="id"/>.
        /// </summary>
        public WindowId(string id)
        {
            Id = id;
        }

        /// <summary>The window name.</summary>
        public string Id { get; }

        /// <summary>Returns the window name.</summary>
        public override string ToString()
        {
            return Id;
        }
    }
}
