using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// What a backend resolved a navigation into.
    /// </summary>
    public abstract class NavigationResolvingResult
    {
        /// <summary>True when the answer may be cached.</summary>
        public bool Cacheable { get; set; }

        /// <summary>True when the backend could not resolve the navigation.</summary>
        public bool Unresolved { get; set; }

        /// <summary>True when the calling session is suspended and resumed later.</summary>
        public bool SuspendCurrentSession { get; set; }

        /// <summary>True when the last suspended session is resumed instead.</summary>
        public bool ResumeLastSession { get; set; }

        /// <summary>The node to open.</summary>
        public Node TargetNode { get; set; }

        /// <summary>Why resolving failed.</summary>
        public string ErrorText { get; set; }

        /// <summary>The data posted to the target.</summary>
        public virtual Postbody Postbody { get; set; }

        /// <summary>Where to open.</summary>
        public LsapiNavMode NavigationMode { get; set; }

        /// <summary>The navigation context the target gets.</summary>
        public string NwbcContext { get; set; }

        /// <summary>The kind of application of the target.</summary>
        public AppType AppType { get; set; }
    }
}
