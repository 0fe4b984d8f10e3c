namespace Guardian.Agent.BrowserGuard;

// IDs straight from the UIA specification.
internal static class UiaIds
{
    /// <summary>TreeScope.Descendants: find children at any depth.</summary>
    public const int TreeScopeDescendants = 4;

    /// <summary>
    /// Property IDs, passed to GetCurrentPropertyValue.
    /// </summary>
    public const int BoundingRectangle = 30001;
    public const int ControlType = 30003;
    public const int Name = 30005;
    public const int AutomationId = 30011;
    public const int ClassName = 30012;
    public const int NativeWindowHandle = 30020;

    /// <summary>
    /// Pattern IDs, passed to GetCurrentPattern; they are distinct from property IDs.
    /// </summary>
    public const int ValuePattern = 10002;
    public const int SelectionItemPattern = 10010;

    /// <summary>ControlTypeId edit box.</summary>
    public const int Edit = 50004;

    /// <summary>ControlTypeId combo box.</summary>
    public const int ComboBox = 50003;

    /// <summary>ControlTypeId tab item.</summary>
    public const int TabItem = 50019;
}
