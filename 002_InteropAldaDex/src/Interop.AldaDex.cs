#pragma warning disable CS1591

namespace Interop.AldaDex {
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ComImport with this Guid ties the class to a registered COM class: constructing it with new
    /// asks COM to create the object with that class id, so changing the Guid targets a different
    /// class. ClassInterface None means no class interface is generated, so the object is reached
    /// only through the interfaces it lists. The ComSourceInterfaces string is a null-separated
    /// list of source interface names ending in a double null; here it names one event interface.
    /// </summary>
    [
        ComImport(),
        Guid("1E70A092-97C2-4E7F-95AD-163086338A5D"),
        ClassInterface(ClassInterfaceType.None),
        ComSourceInterfaces("Interop.AldaDex.ISapSessionEvents\0\0")
    ]
    public class GuiSessionClass : AldaDex.ISapSessionTarget,
                                   AldaDex.GuiSession,
                                   AldaDex.ISapSessionEvents_Event {

        /// <summary>
        /// DispId 32029 is the identifier late-bound callers use, and FindById carries the same id
        /// in all three classes, so dispatch-based lookup resolves identically on each. Id crosses
        /// as a BSTR, Raise as a VARIANT that callers may leave out, and the result as an interface
        /// pointer to GuiComponent.
        /// </summary>
        [DispId(32029)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponent FindById(
                [MarshalAs(UnmanagedType.BStr)] [In] string Id,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object Raise);

        [DispId(32805)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void SendCommand(
                [MarshalAs(UnmanagedType.BStr)] [In] string Command);

        /// <summary>
        /// CreateSession takes and returns nothing, so any object it creates is not handed back
        /// through this call.
        /// </summary>
        [DispId(32812)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void CreateSession();

        /// <summary>
        /// StartTransaction and EndTransaction have adjacent ids 32809 and 32810, but their
        /// signatures carry no token linking one call to the other.
        /// </summary>
        [DispId(32809)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void StartTransaction(
                [MarshalAs(UnmanagedType.BStr)] [In] string Transaction);

        [DispId(32810)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void EndTransaction();

        /// <summary>
        /// VKey is passed as a plain 32-bit int by value, and the returned BSTR is converted to a
        /// managed string.
        /// </summary>
        [DispId(32817)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public extern virtual string GetVKeyDescription([In] int VKey);

        /// <summary>
        /// FHidden marks the member as hidden in the type library, so browsers of that library do
        /// not list it. It still has its own DispId, 32806, next to SendCommand's 32805, and takes
        /// the same single BSTR.
        /// </summary>
        [TypeLibFunc(TypeLibFuncFlags.FHidden)]
        [DispId(32806)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void SendCommandAsync(
                [MarshalAs(UnmanagedType.BStr)] [In] string Command);

        [TypeLibFunc(TypeLibFuncFlags.FHidden)]
        [DispId(32807)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void SendMenu(
                [MarshalAs(UnmanagedType.BStr)] [In] string Item);

        /// <summary>
        /// Hidden like SendCommandAsync. Text crosses as a BSTR and nLanguage as a by-value int.
        /// </summary>
        [TypeLibFunc(TypeLibFuncFlags.FHidden)]
        [DispId(32816)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void RunScriptControl(
                [MarshalAs(UnmanagedType.BStr)] [In] string Text,
                [In] int nLanguage);

        [DispId(32860)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public extern virtual object RunGuidedScript(
                [MarshalAs(UnmanagedType.BStr)] [In] string Text,
                [MarshalAs(UnmanagedType.Struct)] out object executionInfo,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object bPromptUser,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object bExecuteAsFunction,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object @params);

        /// <summary>
        /// All three parameters are typed object and marshalled as VARIANT rather than BSTR, so any
        /// VARIANT-compatible value can be passed, and each may be omitted.
        /// </summary>
        [DispId(32862)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void ShowReviewDialog(
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object strText,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object strID,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object strInnerObject);

        [DispId(32863)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void ClearReviewDialogEntries();

        /// <summary>
        /// Unlike FindById, this returns a GuiCollection. The x and y coordinates are by-value
        /// ints, and Raise is again an optional VARIANT.
        /// </summary>
        [DispId(32818)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiCollection FindByPosition(
                [In] int x,
                [In] int y,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object Raise);

        [DispId(33525)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public extern virtual string GetIconResourceName(
                [MarshalAs(UnmanagedType.BStr)] [In] string Text);

        /// <summary>
        /// Both the Number argument and the result are BSTRs, so the value crosses as text in both
        /// directions.
        /// </summary>
        [DispId(33526)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public extern virtual string AsStdNumberFormat(
                [MarshalAs(UnmanagedType.BStr)] [In] string Number);

        /// <summary>
        /// ClearErrorList and the three members below take no arguments and have consecutive ids
        /// 32825 to 32828.
        /// </summary>
        [DispId(32825)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void ClearErrorList();

        /// <summary>
        /// LockSessionUI and UnlockSessionUI are independent calls; nothing in this class pairs or
        /// counts them.
        /// </summary>
        [DispId(32826)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void LockSessionUI();

        [DispId(32827)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void UnlockSessionUI();

        [DispId(32828)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void EnableJawsEvents();

        /// <summary>
        /// The tree comes back as a single BSTR, and props is an optional VARIANT.
        /// </summary>
        [DispId(32835)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public extern virtual string GetObjectTree(
                [MarshalAs(UnmanagedType.BStr)] [In] string Id,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object props);

        /// <summary>
        /// Extends GetObjectTree's parameters with an optional excludedGuiComponents VARIANT and
        /// uses its own id, 32836.
        /// </summary>
        [DispId(32836)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public extern virtual string GetObjectTreeCompressed(
                [MarshalAs(UnmanagedType.BStr)] [In] string Id,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object props,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object excludedGuiComponents);

        /// <summary>
        /// Shares GetObjectTreeCompressed's parameter list exactly; only the DispId, 32838, tells a
        /// late-bound caller which of the two it reaches.
        /// </summary>
        [DispId(32838)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public extern virtual string GetObjectList(
                [MarshalAs(UnmanagedType.BStr)] [In] string Id,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object props,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object excludedGuiComponents);

        /// <summary>
        /// IdValuePairs goes in as one VARIANT and the result comes back as one, so arrays or other
        /// VARIANT-compatible values can be passed and the caller must cast the returned object.
        /// </summary>
        [DispId(32839)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public extern virtual object SetFields(
                [MarshalAs(UnmanagedType.Struct)] [In] object IdValuePairs);

        /// <summary>
        /// Returns System.SByte with no MarshalAs, a signed 8-bit value. controlIDs is required,
        /// while nDuration and strColor are optional VARIANTs.
        /// </summary>
        [DispId(32837)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual System.SByte HighlightElements(
                [MarshalAs(UnmanagedType.Struct)] [In] object controlIDs,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object nDuration,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object strColor);

    }

    /// <summary>
    /// Names no event source interface, unlike GuiSessionClass.
    /// </summary>
    [
        ComImport(),
        Guid("91F2A233-AF43-48EE-ACAD-CB89965C700D"),
        ClassInterface(ClassInterfaceType.None)
    ]
    public class GuiShellClass : AldaDex.ISapShell, GuiShell {

        /// <summary>
        /// SetFocus uses DispId 32024 here and in GuiSimpleContainerClass, so both reach it through
        /// the same dispatch id.
        /// </summary>
        [DispId(32024)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void SetFocus();

        /// <summary>
        /// Returns a signed byte, as HighlightElements does. InnerObject is an optional VARIANT
        /// here.
        /// </summary>
        [DispId(32039)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual System.SByte Visualize(
                [In] bool On,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object InnerObject);

        /// <summary>
        /// InnerObject is a required BSTR here, whereas Visualize takes it as an optional VARIANT,
        /// so the same name is marshalled differently.
        /// </summary>
        [DispId(31194)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiCollection DumpState(
                [MarshalAs(UnmanagedType.BStr)] [In] string InnerObject);

        [DispId(32068)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void ShowContextMenu();

        [DispId(32029)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponent FindById(
                [MarshalAs(UnmanagedType.BStr)] [In] string Id,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object Raise);

        /// <summary>
        /// FindByName takes Type as a BSTR, while FindByNameEx below takes it as an int. The two
        /// are separate dispatch members, 32026 and 32034.
        /// </summary>
        [DispId(32026)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponent FindByName(
                [MarshalAs(UnmanagedType.BStr)] [In] string Name,
                [MarshalAs(UnmanagedType.BStr)] [In] string Type);

        [DispId(32034)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponent FindByNameEx(
                [MarshalAs(UnmanagedType.BStr)] [In] string Name,
                [In] int Type);

        /// <summary>
        /// FindAllByName and FindAllByNameEx return GuiComponentCollection, a different interface
        /// from the GuiCollection returned by DumpState and FindByPosition.
        /// </summary>
        [DispId(32035)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponentCollection FindAllByName(
                [MarshalAs(UnmanagedType.BStr)] [In] string Name,
                [MarshalAs(UnmanagedType.BStr)] [In] string Type);

        [DispId(32036)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponentCollection FindAllByNameEx(
                [MarshalAs(UnmanagedType.BStr)] [In] string Name,
                [In] int Type);

        /// <summary>
        /// The three context-menu selectors have consecutive ids 34100 to 34102, and each takes one
        /// BSTR: a function code, a text, or a position description.
        /// </summary>
        [DispId(34100)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void SelectContextMenuItem(
                [MarshalAs(UnmanagedType.BStr)] [In] string FunctionCode);

        [DispId(34101)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void SelectContextMenuItemByText(
                [MarshalAs(UnmanagedType.BStr)] [In] string Text);

        [DispId(34102)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void SelectContextMenuItemByPosition(
                [MarshalAs(UnmanagedType.BStr)] [In] string PositionDesc);

    }

    /// <summary>
    /// Its first nine members repeat GuiShellClass's members with the same DispIds, so late-bound
    /// code written against one resolves on the other. It adds the two list-property getters below.
    /// </summary>
    [
        ComImport(),
        ClassInterface(ClassInterfaceType.None),
        Guid("4F2221C4-2E47-447B-8DBA-BD05FF3473DD")
    ]
    public class GuiSimpleContainerClass : AldaDex.ISapSimpleContainerTarget,
                                           AldaDex.GuiSimpleContainer {

        [DispId(32024)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void SetFocus();

        [DispId(32039)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual System.SByte Visualize(
                [In] bool On,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object InnerObject);

        [DispId(31194)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiCollection DumpState(
                [MarshalAs(UnmanagedType.BStr)] [In] string InnerObject);

        [DispId(32068)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public extern virtual void ShowContextMenu();

        [DispId(32029)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponent FindById(
                [MarshalAs(UnmanagedType.BStr)] [In] string Id,
                [MarshalAs(UnmanagedType.Struct), Optional] [In] object Raise);

        [DispId(32026)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponent FindByName(
                [MarshalAs(UnmanagedType.BStr)] [In] string Name,
                [MarshalAs(UnmanagedType.BStr)] [In] string Type);

        [DispId(32034)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponent FindByNameEx(
                [MarshalAs(UnmanagedType.BStr)] [In] string Name,
                [In] int Type);

        [DispId(32035)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponentCollection FindAllByName(
                [MarshalAs(UnmanagedType.BStr)] [In] string Name,
                [MarshalAs(UnmanagedType.BStr)] [In] string Type);

        [DispId(32036)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public extern virtual AldaDex.GuiComponentCollection FindAllByNameEx(
                [MarshalAs(UnmanagedType.BStr)] [In] string Name,
                [In] int Type);

        /// <summary>
        /// GetListProperty and GetListPropertyNonRec share the same BSTR-in, BSTR-out signature,
        /// and only their ids, 32103 and 32104, separate them.
        /// </summary>
        [DispId(32103)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public extern virtual string GetListProperty(
                [MarshalAs(UnmanagedType.BStr)] [In] string Property);

        [DispId(32104)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public extern virtual string GetListPropertyNonRec(
                [MarshalAs(UnmanagedType.BStr)] [In] string Property);

    }

}
