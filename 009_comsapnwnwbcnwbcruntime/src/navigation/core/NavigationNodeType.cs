/*
 * Lists the kinds of navigation tree, with Unknown first so that it is the default zero value.
 */
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.backend;
using com.sap.nw.nwbc.nwbcruntime.util;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.core
{
    public enum NavigationNodeType
    {
        Unknown,
        UserMenuTree,
        SapMenuTree,
        FavoritesTree
    }
}
