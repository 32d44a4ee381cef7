namespace Interop.AldaDex
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Returned by FindById, FindByName and FindByNameEx. No member is used here.
    /// </summary>
    // IID not known from the repository: placeholder value.
    [GuidAttribute("00000000-0000-0000-0000-000000000000")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface GuiComponent
    {
    }
    
    /// <summary>
    /// Returned by DumpState and FindByPosition. No member is used here.
    /// </summary>
    // IID not known from the repository: placeholder value.
    [GuidAttribute("00000000-0000-0000-0000-000000000000")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface GuiCollection
    {
    }
    
    /// <summary>
    /// Returned by FindAllByName and FindAllByNameEx. No member is used here.
    /// </summary>
    // IID not known from the repository: placeholder value.
    [GuidAttribute("00000000-0000-0000-0000-000000000000")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface GuiComponentCollection
    {
    }
    
    /// <summary>
    /// Source interface of GuiSessionClass, named by its ComSourceInterfaces. Its members are not
    /// known from the repository.
    /// </summary>
    // IID not known from the repository: placeholder value.
    [GuidAttribute("00000000-0000-0000-0000-000000000000")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface ISapSessionEvents
    {
    }
    
    /// <summary>
    /// Event interface of GuiSessionClass. It declares no events, as the class declares none.
    /// </summary>
    [ComVisible(false)]
    public interface ISapSessionEvents_Event
    {
    }
    
    /// <summary>
    /// Default interface of GuiShellClass, with the class's twelve members and DispIds.
    /// </summary>
    // IID not known from the repository: placeholder value.
    [GuidAttribute("00000000-0000-0000-0000-000000000000")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface ISapShell
    {
        
        [DispId(32024)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SetFocus();
        
        [DispId(32039)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        sbyte Visualize([In] bool On, [Optional()] [MarshalAs(UnmanagedType.Struct)] [In] object InnerObject);
        
        [DispId(31194)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiCollection DumpState([MarshalAs(UnmanagedType.BStr)] [In] string InnerObject);
        
        [DispId(32068)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void ShowContextMenu();
        
        [DispId(32029)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindById([MarshalAs(UnmanagedType.BStr)] [In] string Id, [Optional()] [MarshalAs(UnmanagedType.Struct)] [In] object Raise);
        
        [DispId(32026)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindByName([MarshalAs(UnmanagedType.BStr)] [In] string Name, [MarshalAs(UnmanagedType.BStr)] [In] string Type);
        
        [DispId(32034)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponent FindByNameEx([MarshalAs(UnmanagedType.BStr)] [In] string Name, [In] int Type);
        
        [DispId(32035)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponentCollection FindAllByName([MarshalAs(UnmanagedType.BStr)] [In] string Name, [MarshalAs(UnmanagedType.BStr)] [In] string Type);
        
        [DispId(32036)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        GuiComponentCollection FindAllByNameEx([MarshalAs(UnmanagedType.BStr)] [In] string Name, [In] int Type);
        
        [DispId(34100)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SelectContextMenuItem([MarshalAs(UnmanagedType.BStr)] [In] string FunctionCode);
        
        [DispId(34101)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SelectContextMenuItemByText([MarshalAs(UnmanagedType.BStr)] [In] string Text);
        
        [DispId(34102)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void SelectContextMenuItemByPosition([MarshalAs(UnmanagedType.BStr)] [In] string PositionDesc);
    }
    
    /// <summary>
    /// Coclass interface of GuiSessionClass, with the IID of its default interface
    /// ISapSessionTarget (listed first by the class).
    /// </summary>
    [GuidAttribute("0EF96048-1AA9-4371-9853-E69649363447")]
    [CoClass(typeof(GuiSessionClass))]
    [ComImport()]
    public interface GuiSession : ISapSessionTarget, ISapSessionEvents_Event
    {
    }
    
    /// <summary>
    /// Coclass interface of GuiShellClass, with the IID of its default interface ISapShell.
    /// </summary>
    // IID of ISapShell, not known from the repository: placeholder value.
    [GuidAttribute("00000000-0000-0000-0000-000000000000")]
    [CoClass(typeof(GuiShellClass))]
    [ComImport()]
    public interface GuiShell : ISapShell
    {
    }
    
    /// <summary>
    /// Coclass interface of GuiSimpleContainerClass, with the IID of its default interface
    /// ISapSimpleContainerTarget (listed first by the class).
    /// </summary>
    [GuidAttribute("5D3F39A2-8265-4BA4-97EE-A701E461A7DD")]
    [CoClass(typeof(GuiSimpleContainerClass))]
    [ComImport()]
    public interface GuiSimpleContainer : ISapSimpleContainerTarget
    {
    }
}
