/*
 * Derives from LShapeApi and changes only ToString, so that an instance is named by this class
 * plus the instance number it inherits from LShapeApi.
 */
using com.sap.nw.nwbc.model.api.windowexternal;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SidepanelLShapeApi : LShapeApi
    {
        /// <summary>
        /// returns the class+instance information
        /// </summary>
        /// <returns>class+instance information</returns>
        public override string ToString()
        {
            // For an inherited _instanceNumber of 3, this gives "SidepanelLShapeApi#3", which
            // tells instances apart in text output.
            string classInstance = "SidepanelLShapeApi#" + _instanceNumber;
            return classInstance;
        }
    }
}
