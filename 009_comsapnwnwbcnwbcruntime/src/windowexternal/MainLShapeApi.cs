/*
 * Main-window LShapeApi whose only change is a string form that includes the instance number.
 */
namespace com.sap.nw.nwbc.nwbcruntime.windowexternal {
  using System.Runtime.InteropServices;

  [ClassInterface(ClassInterfaceType.AutoDual)]
  public class MainLShapeApi : LShapeApi {
    #region ToString
    public override string ToString() {
      return "MainLShapeApi#" + _instanceNumber;
    }
    #endregion
  }
}
