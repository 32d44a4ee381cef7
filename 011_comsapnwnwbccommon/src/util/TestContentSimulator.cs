using System.Collections.Generic;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Test hook: while <see cref="UseSimulator"/> is set, the runtime records its requests and may be told not to
    /// navigate.
    /// </summary>
    public class TestContentSimulator
    {
        /// <summary>
        /// The single instance.
        /// </summary>
        public static TestContentSimulator Instance { get; } = new TestContentSimulator();

        /// <summary>
        /// Switches the simulator on.
        /// </summary>
        public static bool UseSimulator { get; set; }

        /// <summary>
        /// Navigations are reported as done without being shown.
        /// </summary>
        public bool DoNotNavigate { get; set; }

        /// <summary>
        /// The URLs requested while the simulator is on.
        /// </summary>
        public List<string> HttpRequestUrls { get; } = new List<string>();
    }
}
