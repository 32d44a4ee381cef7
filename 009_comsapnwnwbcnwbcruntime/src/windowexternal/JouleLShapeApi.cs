/*
 * Supplies the L-shape API object for the Joule variant of window.external. Its behavior comes
 * from LShapeApi, and it only adds a diagnostic name. The dual class interface lets script callers
 * bind to the inherited members.
 */
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.implementation;
using com.sap.nw.nwbc.nwbcruntime.session;
using com.sap.nw.nwbc.util.trace;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
    /*
     * ClassInterface attribute explicitly required to expose functions to VBS
     */
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    internal class JouleLShapeApi : LShapeApi
    {
        public override string ToString()
        {
            // _instanceNumber comes from LShapeApi; an instance numbered 3 prints as
            // "JouleLShapeApi#3".
            var instanceInfo = nameof(JouleLShapeApi) + "#" + _instanceNumber.ToString();
            return instanceInfo;
        }

        public JouleLShapeApi()
        {
        }
    }
}
