using System;
using System.Runtime.InteropServices;

namespace Guardian.Agent.BrowserGuard;

// Minimal COM interop surface for Microsoft UI Automation. Only the members we
// actually call are declared; the void slots between the ones we use exist
// purely to keep the COM vtable layout correct. Every member here is a COM
// method, so calls on a faulty element throw COMException, which the callers
// catch.

[ComImport]
[Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[CoClass(typeof(CUIAutomation8))]
internal interface IUIAutomation
{
    /// <summary>
    /// Placeholder slots hold vtable positions; their order and count must match the native
    /// interface or later calls land on the wrong method.
    /// </summary>
    void Slot00_CompareElements();
    void Slot01_CompareRuntimeIds();
    void Slot02_GetRootElement();
    /// <summary>
    /// Fourth slot in the vtable, after three placeholders.
    /// </summary>
    IUIAutomationElement ElementFromHandle(IntPtr hwnd);
    void Slot04_ElementFromPoint();
    void Slot05_GetFocusedElement();
    void Slot06_GetRootElementBuildCache();
    void Slot07_ElementFromHandleBuildCache();
    void Slot08_ElementFromPointBuildCache();
    void Slot09_GetFocusedElementBuildCache();
    void Slot10_CreateTreeWalker();
    void Slot11_ControlViewWalker();
    void Slot12_ContentViewWalker();
    void Slot13_RawViewWalker();
    void Slot14_RawViewCondition();
    void Slot15_ControlViewCondition();
    void Slot16_ContentViewCondition();
    void Slot17_CreateCacheRequest();
    void Slot18_CreateTrueCondition();
    void Slot19_CreateFalseCondition();
    /// <summary>
    /// Twenty-first slot; the value is marshalled as a VARIANT.
    /// </summary>
    IUIAutomationCondition CreatePropertyCondition(int propertyId, [MarshalAs(UnmanagedType.Struct)] object value);
}

[ComImport]
[Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElement
{
    /// <summary>
    /// Vtable order matters here too: SetFocus is slot 0 and GetCurrentPattern slot 13.
    /// </summary>
    void SetFocus();
    void Slot01_GetRuntimeId();
    IUIAutomationElement? FindFirst(int scope, IUIAutomationCondition condition);
    IUIAutomationElementArray? FindAll(int scope, IUIAutomationCondition condition);
    void Slot04_FindFirstBuildCache();
    void Slot05_FindAllBuildCache();
    void Slot06_BuildUpdatedCache();
    object? GetCurrentPropertyValue(int propertyId);
    void Slot08_GetCurrentPropertyValueEx();
    void Slot09_GetCachedPropertyValue();
    void Slot10_GetCachedPropertyValueEx();
    void Slot11_GetCurrentPatternAs();
    void Slot12_GetCachedPatternAs();
    /// <summary>
    /// Returned as IUnknown so the caller can test and cast to the specific pattern interface.
    /// </summary>
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object? GetCurrentPattern(int patternId);
}

[ComImport]
[Guid("14314595-b4bc-4055-95f2-58f2e42c9855")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationElementArray
{
    /// <summary>
    /// Length precedes GetElement in the vtable; reordering breaks both.
    /// </summary>
    int Length { get; }
    IUIAutomationElement? GetElement(int index);
}

[ComImport]
[Guid("a94cd8b1-0844-4cd6-9d2d-640537ab39e9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationValuePattern
{
    /// <summary>
    /// SetValue comes before CurrentValue in the vtable, so the declaration order must stay as is.
    /// </summary>
    void SetValue([MarshalAs(UnmanagedType.BStr)] string val);
    string CurrentValue { [return: MarshalAs(UnmanagedType.BStr)] get; }
}

[ComImport]
[Guid("a8efa66a-0fda-421a-9194-38021f3578ea")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationSelectionItemPattern
{
    /// <summary>
    /// Only Select is declared; it is the first method of the interface.
    /// </summary>
    void Select();
}

[ComImport]
[Guid("e22ad333-b25f-460c-83d0-0581107395c9")]
internal class CUIAutomation8
{
}

/// <summary>
/// Conditions are only created and passed back to UIA; no member is called on them.
/// </summary>
[ComImport]
[Guid("352ffba8-0973-437c-a61f-f64cafd81df9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IUIAutomationCondition
{
}
