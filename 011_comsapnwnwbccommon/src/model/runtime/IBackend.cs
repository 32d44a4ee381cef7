using System.Threading.Tasks;
using com.sap.nw.nwbc.model.node;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The backend behind a connection: its system info and its navigation tree.
    /// </summary>
    public interface IBackend
    {
        /// <summary>The root of the navigation tree; null before it is made.</summary>
        Node Root { get; }

        /// <summary>The system info; null before it is loaded.</summary>
        SystemInfo SystemInfo { get; }

        /// <summary>True when the system info is loaded.</summary>
        bool IsSystemInfoLoaded { get; }

        /// <summary>The node of the id <paramref name="nodeId"/>; null when there is none.</summary>
        Task<Node> FindNode(string nodeId);

        /// <summary>The node of the unique id <paramref name="nodeId"/>; null when there is none.</summary>
        Node FindNodeByUniqueId(string nodeId);

        /// <summary>A system info parameter as text.</summary>
        string GetSysParamValue(SystemInfoParamT param);

        /// <summary>A system info parameter converted to <typeparamref name="T"/>.</summary>
        T GetSysParamValueT<T>(SystemInfoParamT param);

        /// <summary>Resolves a navigation and opens its target; false when that fails.</summary>
        Task<bool> ResolveAndNavigate(NavigationResolvingRequest resolvingRequestData);
    }
}
