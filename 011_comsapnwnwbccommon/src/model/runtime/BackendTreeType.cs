namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A tree or menu that a backend delivers.
    /// </summary>
    public enum BackendTreeType
    {
        Navigation,
        Menu,
        Help,
        Perso,
        SearchCategory,
    }
}
