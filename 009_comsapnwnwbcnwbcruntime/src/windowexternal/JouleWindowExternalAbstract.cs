/*
 * Declares an abstract base over WindowExternalAbstract for the Joule window.external variant; it
 * adds only a protected constructor.
 */
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.implementation;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
    public abstract class JouleWindowExternalAbstract : WindowExternalAbstract
    {
        protected JouleWindowExternalAbstract() { }
    }
}
