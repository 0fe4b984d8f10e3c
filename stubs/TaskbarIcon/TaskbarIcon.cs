// Stand-in for H.NotifyIcon.WinUI's TaskbarIcon control, an outside package the registry does not serve;
// built into Guardian.Agent.App (Guardian.Agent) on H.NotifyIcon's Win32 tray icon.
using System.Runtime.InteropServices;
using System.Windows.Input;
using H.NotifyIcon.Core;
using H.NotifyIcon.EfficiencyMode;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Guardian.Agent;

public enum ContextMenuMode
{
    ActiveWindow,
}

/// <summary>
/// The tray icon App sets up, on H.NotifyIcon's Win32 icon (its WinUI control is not available).
/// The flyout's items become the right-click menu's items, each invoking its flyout item on the UI
/// thread; left click and double click run their commands there too.
/// </summary>
public sealed class TaskbarIcon : IDisposable
{
    private const uint ImageIcon = 1;
    private const uint LoadFromFile = 0x10;
    private const uint DefaultSize = 0x40;
    private readonly TrayIconWithContextMenu _icon = new("Guardian.Agent.Tray");
    private DispatcherQueue? _dispatcher;
    private ImageSource? _iconSource;

    public TaskbarIcon()
    {
        _icon.Icon = LoadIcon(0, 32512);
    }

    public string ToolTipText
    {
        get => _icon.ToolTip;
        set
        {
            if (_icon.IsCreated)
                _icon.UpdateToolTip(value);
            else
                _icon.ToolTip = value;
        }
    }

    /// <summary>Kept for App; the Win32 menu always opens as a popup at the cursor.</summary>
    public ContextMenuMode ContextMenuMode { get; set; }

    public MenuFlyout? ContextFlyout { get; set; }

    /// <summary>Kept for App; the Win32 icon never delays a left click.</summary>
    public bool NoLeftClickDelay { get; set; }

    public ICommand? LeftClickCommand { get; set; }

    public ICommand? DoubleClickCommand { get; set; }

    /// <summary>Only a file-based .ico image is used; anything else keeps the current icon.</summary>
    public ImageSource? IconSource
    {
        get => _iconSource;
        set
        {
            _iconSource = value;
            if (value is not BitmapImage { UriSource.IsFile: true } image)
                return;
            var handle = LoadImage(0, image.UriSource.LocalPath, ImageIcon, 0, 0, LoadFromFile | DefaultSize);
            if (handle == 0)
                return;
            if (_icon.IsCreated)
                _icon.UpdateIcon(handle);
            else
                _icon.Icon = handle;
        }
    }

    /// <summary>Shows the icon; call on the UI thread, after the flyout and commands are set.</summary>
    public void ForceCreate(bool enablesEfficiencyMode = true)
    {
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        var menu = new PopupMenu();
        foreach (var item in ContextFlyout?.Items.OfType<MenuFlyoutItem>() ?? [])
            menu.Items.Add(new PopupMenuItem(item.Text, (_, _) => _dispatcher.TryEnqueue(() => new MenuFlyoutItemAutomationPeer(item).Invoke())));
        _icon.ContextMenu = menu;
        _icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            var command = e.MouseEvent switch
            {
                MouseEvent.IconLeftMouseUp => LeftClickCommand,
                MouseEvent.IconLeftDoubleClick => DoubleClickCommand,
                _ => null,
            };
            if (command != null)
                _dispatcher.TryEnqueue(() => command.Execute(null));
        };
        _icon.Create();
        if (enablesEfficiencyMode)
            EfficiencyModeUtilities.SetEfficiencyMode(true);
    }

    public void Dispose() => _icon.Dispose();

    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint instance, nint iconName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint flags);
}
