using System;

namespace com.sap.nw.nwbc.extension_api.datacontext
{
    /// <summary>
    /// The data context of a page as its script sees it (window.external.DataContext); disposed
    /// with the page's window.external.
    /// </summary>
    public interface IDataContext : IDisposable
    {
    }
}
