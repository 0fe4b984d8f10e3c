using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Guardian.Agent.BrowserGuard;

/// <summary>
/// Owns the UI Automation object and the cached control-type conditions, and wraps window handles
/// in <see cref="UiaNode"/>s.
/// </summary>
internal sealed class UiaClient : IDisposable
{
    private readonly IUIAutomation _automation = (IUIAutomation)new CUIAutomation8();
    private readonly Dictionary<int, IUIAutomationCondition> _conditions = new();

    public IUIAutomationCondition ControlTypeCondition(int controlTypeId)
    {
        lock (_conditions)
        {
            if (!_conditions.TryGetValue(controlTypeId, out var condition))
            {
                condition = _automation.CreatePropertyCondition(UiaIds.ControlType, controlTypeId);
                _conditions[controlTypeId] = condition;
            }
            return condition;
        }
    }

    /// <summary>The element of a top-level window, or null when the window is gone.</summary>
    public UiaNode? FromHandle(IntPtr hwnd)
    {
        try
        {
            var element = _automation.ElementFromHandle(hwnd);
            return element == null ? null : new UiaNode(this, element);
        }
        catch (COMException)
        {
            return null;
        }
    }

    public static void Release(object? comObject)
    {
        if (comObject != null && Marshal.IsComObject(comObject))
        {
            Marshal.ReleaseComObject(comObject);
        }
    }

    public void Dispose()
    {
        lock (_conditions)
        {
            foreach (var condition in _conditions.Values)
            {
                Release(condition);
            }
            _conditions.Clear();
        }
        Release(_automation);
    }
}
