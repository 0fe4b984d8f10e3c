/*
 * Wraps one UI Automation COM element and turns every COM failure into an empty string, zero,
 * null, false or an empty list. Property reads go through GetCurrentPropertyValue. Value and
 * selection actions first fetch a pattern with TryGetPattern, and the pattern is released in a
 * finally block whether the call works or not. The two find methods wrap each match in a new node
 * that shares the same client, and the caller must dispose it. Dispose clears the element, so
 * every later call acts as if the element were gone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Guardian.Agent.BrowserGuard;

/// <summary>
/// One UI Automation element with the handful of operations the browser guard
/// needs. Owns its COM reference and must be disposed.
///
/// Every property fetch can throw because the browser may go away while we are
/// traversing; by the time we read `Name` the tab may have closed. All errors
/// surface as empty values or false results so traversal code can ignore a
/// vanishing page instead of crashing the guard.
/// </summary>
internal sealed class UiaNode : IDisposable
{
    private readonly UiaClient _client;
    /// <summary>
    /// Null after Dispose. Each member copies this into a local and treats null as a dead node.
    /// </summary>
    private IUIAutomationElement? _element;

    internal UiaNode(UiaClient client, IUIAutomationElement element)
    {
        _client = client;
        _element = element;
    }

    public string Name => GetString(UiaIds.Name);

    public string AutomationId => GetString(UiaIds.AutomationId);

    public string ClassName => GetString(UiaIds.ClassName);

    /// <summary>
    /// Top and width of the element's bounds. The UIA bounding rectangle
    /// property returns left/top/width/height as doubles; the rectangle counts
    /// as empty when both width and height are not positive.
    /// </summary>
    public bool TryGetBounds(out double top, out double width, out bool empty)
    {
        top = 0;
        width = 0;
        empty = true;
        var element = _element;
        if (element == null)
        {
            return false;
        }

        object? value;
        try
        {
            value = element.GetCurrentPropertyValue(UiaIds.BoundingRectangle);
        }
        catch (COMException)
        {
            return false;
        }

        // Only top, width and height are used. Left is read and thrown away.
        if (!TryReadDoubles(value, out _, out double t, out double w, out double h))
        {
            return false;
        }
        top = t;
        width = w;
        // Empty needs both sides non-positive: width 0 with height 20 is not empty, but width 0
        // with height 0 is.
        empty = w <= 0 && h <= 0;
        return true;
    }

    /// <summary>
    /// Native window handle of this element, or zero when it has none.
    /// </summary>
    public IntPtr NativeWindowHandle
    {
        get
        {
            var element = _element;
            if (element == null)
            {
                return IntPtr.Zero;
            }
            try
            {
                object? value = element.GetCurrentPropertyValue(UiaIds.NativeWindowHandle);
                // The handle is accepted boxed as int, long or uint. Any other type, including no
                // value, gives zero.
                return value switch
                {
                    int i => new IntPtr(i),
                    long l => new IntPtr(l),
                    uint u => new IntPtr(u),
                    _ => IntPtr.Zero,
                };
            }
            catch (COMException)
            {
                return IntPtr.Zero;
            }
        }
    }

    public void Focus()
    {
        // SetFocus is not wrapped in a try, so a COMException from it reaches the caller.
        _element?.SetFocus();
    }

    public bool TryGetValue(out string? value)
    {
        value = null;
        // TryGetPattern hands over ownership of the pattern, and the finally below releases it on
        // every path.
        if (!TryGetPattern<IUIAutomationValuePattern>(UiaIds.ValuePattern, out var pattern) || pattern == null)
        {
            return false;
        }

        try
        {
            value = pattern.CurrentValue;
            return true;
        }
        catch (COMException)
        {
            return false;
        }
        finally
        {
            UiaClient.Release(pattern);
        }
    }

    public bool TrySetValue(string value)
    {
        if (!TryGetPattern<IUIAutomationValuePattern>(UiaIds.ValuePattern, out var pattern) || pattern == null)
        {
            return false;
        }

        try
        {
            // Returns false both when the element has no ValuePattern and when SetValue throws.
            pattern.SetValue(value);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
        finally
        {
            UiaClient.Release(pattern);
        }
    }

    public bool TrySelect()
    {
        if (!TryGetPattern<IUIAutomationSelectionItemPattern>(UiaIds.SelectionItemPattern, out var pattern) || pattern == null)
        {
            return false;
        }

        try
        {
            // Selection is done through SelectionItemPattern, with the same release-in-finally
            // handling as the value methods.
            pattern.Select();
            return true;
        }
        catch (COMException)
        {
            return false;
        }
        finally
        {
            UiaClient.Release(pattern);
        }
    }

    /// <summary>
    /// Descendants that have the given control type. The caller owns the
    /// returned nodes and must dispose each one.
    /// </summary>
    public List<UiaNode> FindDescendants(int controlTypeId)
    {
        var result = new List<UiaNode>();
        var element = _element;
        if (element == null)
        {
            return result;
        }

        IUIAutomationElementArray? array = null;
        try
        {
            // The descendant scope searches the whole subtree below this element. The condition is
            // obtained from the shared client.
            array = element.FindAll(UiaIds.TreeScopeDescendants, _client.ControlTypeCondition(controlTypeId));
            if (array == null)
            {
                return result;
            }
            int length = array.Length;
            for (int i = 0; i < length; i++)
            {
                // Null entries are skipped, so the list can be shorter than Length.
                var child = array.GetElement(i);
                if (child != null)
                {
                    result.Add(new UiaNode(_client, child));
                }
            }
            return result;
        }
        catch (COMException)
        {
            // Nodes already made are disposed so a failed search never returns a partial list. The
            // caller gets an empty list, not null.
            foreach (var item in result)
            {
                item.Dispose();
            }
            result.Clear();
            return result;
        }
        finally
        {
            // Only the array is released here. Each element wrapped in a node is now owned by that
            // node.
            UiaClient.Release(array);
        }
    }

    public UiaNode? FindFirstDescendant(int controlTypeId)
    {
        var element = _element;
        if (element == null)
        {
            return null;
        }
        try
        {
            var child = element.FindFirst(UiaIds.TreeScopeDescendants, _client.ControlTypeCondition(controlTypeId));
            // The caller owns the returned node and must dispose it.
            return child == null ? null : new UiaNode(_client, child);
        }
        catch (COMException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        var element = _element;
        // The field is cleared before the release, so any member called later sees a disposed
        // node.
        _element = null;
        UiaClient.Release(element);
    }

    private string GetString(int propertyId)
    {
        var element = _element;
        if (element == null)
        {
            return string.Empty;
        }
        try
        {
            // A value that is not a string, such as an empty variant, becomes the empty string.
            return element.GetCurrentPropertyValue(propertyId) as string ?? string.Empty;
        }
        catch (COMException)
        {
            return string.Empty;
        }
    }

    private bool TryGetPattern<T>(int patternId, out T? pattern) where T : class
    {
        pattern = null;
        var element = _element;
        if (element == null)
        {
            return false;
        }
        object? raw;
        try
        {
            // An InvalidCastException while marshalling the pattern is treated the same as a COM
            // failure.
            raw = element.GetCurrentPattern(patternId);
        }
        catch (COMException)
        {
            return false;
        }
        catch (InvalidCastException)
        {
            return false;
        }
        if (raw == null)
        {
            return false;
        }
        if (raw is T typed)
        {
            pattern = typed;
            return true;
        }
        // A pattern object that does not implement T is never returned, so it is released here.
        UiaClient.Release(raw);
        return false;
    }

    private static bool TryReadDoubles(object? value, out double left, out double top, out double width, out double height)
    {
        left = top = width = height = 0;
        // Accepts double[], float[] or object[]. For example, object[]{1, 2.5f, 3L, 4.0} becomes
        // {1, 2.5, 3, 4}.
        var doubles = value as double[] ?? value switch
        {
            float[] floats => Array.ConvertAll(floats, static item => (double)item),
            object[] boxed => ToDoubles(boxed),
            _ => null,
        };
        // Exactly four values are required, in the order left, top, width, height.
        if (doubles == null || doubles.Length != 4)
        {
            return false;
        }
        left = doubles[0];
        top = doubles[1];
        width = doubles[2];
        height = doubles[3];
        return true;
    }

    private static double[]? ToDoubles(object[] boxed)
    {
        if (boxed.Length != 4)
        {
            return null;
        }
        var result = new double[4];
        for (int i = 0; i < 4; i++)
        {
            try
            {
                // If any single element fails to convert, the whole rectangle is rejected.
                result[i] = Convert.ToDouble(boxed[i]);
            }
            catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
            {
                return null;
            }
        }
        return result;
    }
}
