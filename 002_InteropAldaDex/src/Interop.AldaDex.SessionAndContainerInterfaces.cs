/*
 * Declares two late-bound COM interfaces through which managed code drives a session object and a
 * container object that live in another component. Neither interface has managed code behind it.
 * The runtime implements every member and routes each call through IDispatch::Invoke using the
 * member's DispId, so the DispId selects the remote operation, not the method name or its position
 * in the interface. Strings cross as BSTRs and object parameters as VARIANTs. Lookup calls hand
 * back further interfaces such as GuiComponent or GuiCollection, which the caller then uses
 * directly.
 */
namespace Interop.AldaDex
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Guid must match the interface identifier the COM object answers to in QueryInterface, or
    /// a cast from the runtime-callable wrapper to this interface fails. FDispatchable marks the
    /// interface as reachable through IDispatch.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDispatchable), Guid("0EF96048-1AA9-4371-9853-E69649363447")]
    public interface ISapSessionTarget
    {
        /// <summary>
        /// DispId 0x7d1d is the same id that ISapSimpleContainerTarget.FindById uses, so both
        /// interfaces dispatch this lookup to the same member id. If a C# caller omits Raise,
        /// Type.Missing is passed, and the marshaller sends it as a missing-parameter VARIANT
        /// rather than as null.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x7d1d)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindById([In, MarshalAs(UnmanagedType.BStr)] string Id, [MarshalAs(UnmanagedType.Struct), In, Optional] object Raise);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x8025)]
        void SendCommand([In, MarshalAs(UnmanagedType.BStr)] string Command);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x802c)]
        void CreateSession();
        /// <summary>
        /// Takes the transaction as a BSTR. EndTransaction at 0x802a takes no argument, so no
        /// handle is carried between the two calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x8029)]
        void StartTransaction([In, MarshalAs(UnmanagedType.BStr)] string Transaction);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x802a)]
        void EndTransaction();
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x8031)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetVKeyDescription(int VKey);
        /// <summary>
        /// FHidden only hides the member from type-library browsers. Through this declaration it
        /// stays callable like any other member.
        /// </summary>
        [TypeLibFunc(TypeLibFuncFlags.FHidden), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x8026)]
        void SendCommandAsync([In, MarshalAs(UnmanagedType.BStr)] string Command);
        [TypeLibFunc(TypeLibFuncFlags.FHidden), DispId(0x8027), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SendMenu([In, MarshalAs(UnmanagedType.BStr)] string Item);
        [DispId(0x8030), TypeLibFunc(TypeLibFuncFlags.FHidden), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RunScriptControl([In, MarshalAs(UnmanagedType.BStr)] string Text, int nLanguage);
        /// <summary>
        /// The return value and executionInfo are both VARIANTs whose contents this declaration
        /// does not type, so callers must inspect them at run time. Only Text is required, and the
        /// three trailing optional parameters may each be left out. The @ on params is there only
        /// because params is a C# keyword.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x805c)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object RunGuidedScript([In, MarshalAs(UnmanagedType.BStr)] string Text, [MarshalAs(UnmanagedType.Struct), Out] out object executionInfo, [MarshalAs(UnmanagedType.Struct), Optional, In] object bPromptUser, [MarshalAs(UnmanagedType.Struct), Optional, In] object bExecuteAsFunction, [Optional, MarshalAs(UnmanagedType.Struct), In] object @params);
        /// <summary>
        /// All three parameters are optional VARIANTs rather than BSTRs, so callers may pass any
        /// value or omit each one separately.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x805e)]
        void ShowReviewDialog(
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object strText,
            [Optional, MarshalAs(UnmanagedType.Struct), In] object strID,
            [MarshalAs(UnmanagedType.Struct), Optional, In] object strInnerObject);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x805f)]
        void ClearReviewDialogEntries();
        /// <summary>
        /// Takes integer screen coordinates by value and returns a collection, not a single
        /// component as FindById does. Raise behaves as an optional VARIANT in the same way.
        /// </summary>
        [DispId(0x8032), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiCollection FindByPosition(
            int x,
            int y,
            [In, Optional, MarshalAs(UnmanagedType.Struct)] object Raise);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x82f5)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetIconResourceName([MarshalAs(UnmanagedType.BStr), In] string Text);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x82f6)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string AsStdNumberFormat([In, MarshalAs(UnmanagedType.BStr)] string Number);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x8039)]
        void ClearErrorList();
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x803a)]
        void LockSessionUI();
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x803b)]
        void UnlockSessionUI();
        [DispId(0x803c), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void EnableJawsEvents();
        /// <summary>
        /// This member and the two below return their whole result as one BSTR rather than as
        /// interface objects. props is an optional VARIANT.
        /// </summary>
        [DispId(0x8043), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetObjectTree([In, MarshalAs(UnmanagedType.BStr)] string Id, [MarshalAs(UnmanagedType.Struct), Optional, In] object props);
        /// <summary>
        /// Adds an optional excludedGuiComponents VARIANT. Omitting it sends a missing-parameter
        /// marker, not an empty list.
        /// </summary>
        [DispId(0x8044), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetObjectTreeCompressed(
            [MarshalAs(UnmanagedType.BStr), In] string Id,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object props,
            [MarshalAs(UnmanagedType.Struct), In, Optional] object excludedGuiComponents);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x8046)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetObjectList(
            [In, MarshalAs(UnmanagedType.BStr)] string Id,
            [MarshalAs(UnmanagedType.Struct), In, Optional] object props,
            [MarshalAs(UnmanagedType.Struct), Optional, In] object excludedGuiComponents);
        /// <summary>
        /// IdValuePairs is a single VARIANT, so several pairs must be packed into one value, such
        /// as an array, before the call. The returned VARIANT is left untyped here.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x8047)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object SetFields([MarshalAs(UnmanagedType.Struct), In] object IdValuePairs);
        /// <summary>
        /// controlIDs is required, and nDuration and strColor are optional VARIANTs. The result
        /// comes back as a one-byte signed value.
        /// </summary>
        [DispId(0x8045), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        sbyte HighlightElements(
            [MarshalAs(UnmanagedType.Struct), In] object controlIDs,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object nDuration,
            [Optional, MarshalAs(UnmanagedType.Struct), In] object strColor);
    }

    /// <summary>
    /// A separate dispatch interface with its own Guid. Its FindById reuses the session interface's
    /// id 0x7d1d, while its other members use their own DispIds.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), Guid("5D3F39A2-8265-4BA4-97EE-A701E461A7DD"), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface ISapSimpleContainerTarget
    {
        [DispId(0x7d18), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void SetFocus();
        /// <summary>
        /// On is a C# bool, which is sent in the dispatch call as a VARIANT boolean. InnerObject is
        /// optional, and the result is returned as an sbyte.
        /// </summary>
        [DispId(0x7d27), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        sbyte Visualize(bool On, [Optional, In, MarshalAs(UnmanagedType.Struct)] object InnerObject);
        /// <summary>
        /// Unlike the other string parameters, InnerObject carries no In attribute. A by-value BSTR
        /// still defaults to in-only, so the callee's changes are not copied back.
        /// </summary>
        [DispId(0x79da), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiCollection DumpState([MarshalAs(UnmanagedType.BStr)] string InnerObject);
        [DispId(0x7d44), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void ShowContextMenu();
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x7d1d)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindById([MarshalAs(UnmanagedType.BStr), In] string Id, [Optional, In, MarshalAs(UnmanagedType.Struct)] object Raise);
        /// <summary>
        /// FindByName takes the type as a string, while FindByNameEx below takes it as an int. The
        /// integer codes are not defined in this file.
        /// </summary>
        [DispId(0x7d1a), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindByName([MarshalAs(UnmanagedType.BStr), In] string Name, [MarshalAs(UnmanagedType.BStr), In] string Type);
        [DispId(0x7d22), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindByNameEx([MarshalAs(UnmanagedType.BStr), In] string Name, int Type);
        /// <summary>
        /// The FindAll members return a GuiComponentCollection instead of one GuiComponent, so they
        /// can report several matches for one name.
        /// </summary>
        [DispId(0x7d23), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponentCollection FindAllByName([In, MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.BStr), In] string Type);
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(0x7d24)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponentCollection FindAllByNameEx([In, MarshalAs(UnmanagedType.BStr)] string Name, int Type);
        /// <summary>
        /// GetListProperty and GetListPropertyNonRec share the same signature and differ only in
        /// name and DispId. Both take a property name and return a BSTR.
        /// </summary>
        [DispId(0x7d67), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetListProperty([MarshalAs(UnmanagedType.BStr), In] string Property);
        [DispId(0x7d68), MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetListPropertyNonRec([MarshalAs(UnmanagedType.BStr), In] string Property);
    }
}
