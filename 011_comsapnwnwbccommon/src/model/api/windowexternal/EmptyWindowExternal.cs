using System.Runtime.InteropServices;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.model.api.windowexternal
{
    /// <summary>
    /// The window.external of a page that belongs to no session: it offers none of the client's
    /// script APIs, only the calls of the scripts the browser controls inject.
    /// </summary>
    [ComVisible(true)]
    public class EmptyWindowExternal : WindowExternalAbstract
    {
        [ComVisible(false)]
        public override Session Session => null;

        [ComVisible(false)]
        public override void Dispose()
        {
        }

        public override IShellApi getShellApiOnce() => null;

        [ComVisible(false)]
        public override IShellApi getPrivateShellApi() => null;

        public override IEpcmApi getPrivateEpcm() => null;

        public override IJsConsole console => null;

        public override IDataContext DataContext => null;

        public override IEpcmApi epcm => null;

        public override ILShapeApi lsapi => null;

        public override IInternalApi Intapi => null;
    }
}
