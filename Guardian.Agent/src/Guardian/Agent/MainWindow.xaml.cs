/*
 * Main window whose constructor only loads its XAML-defined content.
 */
using Guardian.Core.Ipc;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Guardian.Agent;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
