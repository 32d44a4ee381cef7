/*
 * Declares four late-bound COM interfaces through which managed code drives controls exposed by an
 * external automation object model. Each interface is marked as a pure IDispatch interface, so
 * every call goes through IDispatch::Invoke using the member's DispId rather than its position in
 * a vtable. All four begin with the same four members under the same DispIds, and two of them add
 * the same lookup and context-menu members. The interfaces do not inherit from one another, so
 * each repeats these declarations. Returned objects come back wrapped as further interop
 * interfaces such as GuiComponent and GuiCollection.
 */
namespace Interop.AldaDex
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// This interface has only the four members shared by every interface here. Its GUID must match
    /// the IID the COM object answers in QueryInterface, or casting a runtime callable wrapper to
    /// this interface fails.
    /// </summary>
    [GuidAttribute("84E60B4D-D196-47AA-B297-C71C87AA4E09")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface ISapGuiViewSwitchTarget
    {
        
        /// <summary>
        /// DispId 32024 is reused by SetFocus in every interface in this file, so changing it in
        /// one place would make that interface invoke a different member of the object.
        /// </summary>
        [DispId(32024)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SetFocus();
        
        /// <summary>
        /// On is sent as a VARIANT_BOOL and InnerObject as a VARIANT. Because InnerObject is
        /// Optional, C# callers may omit it, and Type.Missing is then passed as a missing-parameter
        /// VARIANT. The one-byte signed result is handed back unchanged.
        /// </summary>
        [DispId(32039)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        sbyte Visualize(bool On, [Optional()] [MarshalAs(UnmanagedType.Struct)] object InnerObject);
        
        /// <summary>
        /// The argument goes out as a BSTR. The returned interface pointer is wrapped as a managed
        /// GuiCollection interface.
        /// </summary>
        [DispId(31194)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiCollection DumpState([MarshalAs(UnmanagedType.BStr)] string InnerObject);
        
        [DispId(32068)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void ShowContextMenu();
    }
    
    /// <summary>
    /// This interface extends the shared four with lookup members and context-menu selectors at
    /// DispIds 32029 to 34102. It then adds its own members at the small DispIds 1, 3 and 7.
    /// </summary>
    [GuidAttribute("0A740304-DC89-4D38-9F82-0F48473436B6")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface ISapHTMLViewer
    {
        
        [DispId(32024)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SetFocus();
        
        [DispId(32039)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        sbyte Visualize(bool On, [Optional()] [MarshalAs(UnmanagedType.Struct)] object InnerObject);
        
        [DispId(31194)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiCollection DumpState([MarshalAs(UnmanagedType.BStr)] string InnerObject);
        
        [DispId(32068)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void ShowContextMenu();
        
        /// <summary>
        /// Id is passed as a BSTR and Raise as an optional VARIANT. The element that is found is
        /// returned wrapped as a GuiComponent.
        /// </summary>
        [DispId(32029)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindById([MarshalAs(UnmanagedType.BStr)] string Id, [Optional()] [MarshalAs(UnmanagedType.Struct)] object Raise);
        
        /// <summary>
        /// FindByName takes its type filter as a string, while FindByNameEx takes an int. They are
        /// separate dispatch members, 32026 and 32034, so each must be given the argument type it
        /// declares.
        /// </summary>
        [DispId(32026)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindByName([MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.BStr)] string Type);
        
        [DispId(32034)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindByNameEx([MarshalAs(UnmanagedType.BStr)] string Name, int Type);
        
        /// <summary>
        /// The FindAll variants mirror FindByName and FindByNameEx but return a
        /// GuiComponentCollection instead of a single GuiComponent.
        /// </summary>
        [DispId(32035)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponentCollection FindAllByName([MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.BStr)] string Type);
        
        [DispId(32036)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponentCollection FindAllByNameEx([MarshalAs(UnmanagedType.BStr)] string Name, int Type);
        
        /// <summary>
        /// The three context-menu selectors differ only in which string identifies the entry. Each
        /// one is a distinct DispId in the range 34100 to 34102.
        /// </summary>
        [DispId(34100)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SelectContextMenuItem([MarshalAs(UnmanagedType.BStr)] string FunctionCode);
        
        [DispId(34101)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SelectContextMenuItemByText([MarshalAs(UnmanagedType.BStr)] string Text);
        
        [DispId(34102)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SelectContextMenuItemByPosition([MarshalAs(UnmanagedType.BStr)] string PositionDesc);
        
        /// <summary>
        /// Takes three BSTR arguments in the order FrameName, PostData, Url. Dispatch passes
        /// arguments by position, so reordering these parameters would swap the values the object
        /// receives.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SapEvent([MarshalAs(UnmanagedType.BStr)] string FrameName, [MarshalAs(UnmanagedType.BStr)] string PostData, [MarshalAs(UnmanagedType.BStr)] string Url);
        
        [DispId(3)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void ContextMenu();
        
        /// <summary>
        /// Returns a plain int, which this declaration does not interpret.
        /// </summary>
        [DispId(7)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        int GetBrowserControlType();
    }
    
    /// <summary>
    /// Carries the same shared and lookup members as ISapHTMLViewer under identical DispIds. It
    /// adds three actions that take no arguments, at DispIds 4, 13 and 14.
    /// </summary>
    [GuidAttribute("D2C7FEC7-052E-4BA3-BE44-526D9E0925C4")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface ISapInputFieldControlTarget
    {
        
        [DispId(32024)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SetFocus();
        
        [DispId(32039)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        sbyte Visualize(bool On, [Optional()] [MarshalAs(UnmanagedType.Struct)] object InnerObject);
        
        [DispId(31194)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiCollection DumpState([MarshalAs(UnmanagedType.BStr)] string InnerObject);
        
        [DispId(32068)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void ShowContextMenu();
        
        [DispId(32029)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindById([MarshalAs(UnmanagedType.BStr)] string Id, [Optional()] [MarshalAs(UnmanagedType.Struct)] object Raise);
        
        [DispId(32026)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindByName([MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.BStr)] string Type);
        
        [DispId(32034)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindByNameEx([MarshalAs(UnmanagedType.BStr)] string Name, int Type);
        
        [DispId(32035)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponentCollection FindAllByName([MarshalAs(UnmanagedType.BStr)] string Name, [MarshalAs(UnmanagedType.BStr)] string Type);
        
        [DispId(32036)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponentCollection FindAllByNameEx([MarshalAs(UnmanagedType.BStr)] string Name, int Type);
        
        [DispId(34100)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SelectContextMenuItem([MarshalAs(UnmanagedType.BStr)] string FunctionCode);
        
        [DispId(34101)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SelectContextMenuItemByText([MarshalAs(UnmanagedType.BStr)] string Text);
        
        [DispId(34102)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SelectContextMenuItemByPosition([MarshalAs(UnmanagedType.BStr)] string PositionDesc);
        
        /// <summary>
        /// Submit, PressF1 and PressF4 take no arguments and return nothing. Their DispIds 4, 13
        /// and 14 are the only link to the matching members on the object.
        /// </summary>
        [DispId(4)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void Submit();
        
        [DispId(13)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void PressF1();
        
        [DispId(14)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void PressF4();
    }
    
    /// <summary>
    /// Holds the shared four members plus two property readers. It has no lookup or context-menu
    /// selection members.
    /// </summary>
    [GuidAttribute("2CA09150-B434-4C38-A2E3-50FFD63561B0")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface ISapLabelTarget
    {
        
        [DispId(32024)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SetFocus();
        
        [DispId(32039)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        sbyte Visualize(bool On, [Optional()] [MarshalAs(UnmanagedType.Struct)] object InnerObject);
        
        [DispId(31194)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiCollection DumpState([MarshalAs(UnmanagedType.BStr)] string InnerObject);
        
        [DispId(32068)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void ShowContextMenu();
        
        /// <summary>
        /// The property name goes out as a BSTR, and the value comes back as a BSTR converted to a
        /// managed string.
        /// </summary>
        [DispId(32103)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetListProperty([MarshalAs(UnmanagedType.BStr)] string Property);
        
        /// <summary>
        /// Has the same signature as GetListProperty but is a separate dispatch member, 32104
        /// instead of 32103. Swapping the two DispIds would swap which behaviour each name calls.
        /// </summary>
        [DispId(32104)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetListPropertyNonRec([MarshalAs(UnmanagedType.BStr)] string Property);
    }
}
