namespace com.sap.nw.nwbc.util.trace.ambit
{
    /// <summary>
    /// Marker types naming the components that trace through <see cref="Log{TAmbit}"/>.
    /// </summary>
    public static class Ambits
    {
        /// <summary>The process agent and its client library.</summary>
        public sealed class ProcessAgent
        {
        }
    }
}
