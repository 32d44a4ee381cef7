using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.model.node
{
    /// <summary>
    /// The values of a <see cref="MutableNode"/> that can be changed.
    /// </summary>
    public interface IMutableNode2
    {
        string DisplayName { set; }

        string Url { set; }

        CanvasAppType CanvAppType { set; }

        LsapiNavMode NavigationMode { set; }
    }
}
