/*
 * Mutable per-process record that ClientProcRepository creates on registration and updates under
 * its dictionary lock.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace com.sap.nw.nwbc.processagent.utils
{
    public class ProcData
    {
        public int ProcessId;
        public List<nint> ShellWindows;
        public Process NwbcProcess;
        public bool IsActive;
        public ConnectionData ActiveConnection;
        public bool IsFaulted;
    }
}
