/*
 * Exposes one shared StaThread named ProcAgentUi through a static read-only field.
 */
using com.sap.nw.nwbc.uiutil.api;

namespace com.sap.nw.nwbc.processagent {
    public static class ProcAgentUi {
        public static readonly StaThread Thread = new StaThread("ProcAgentUi");
    }
}
