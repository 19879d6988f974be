/*
 * Code-behind for the borderless start-up window; it only loads its markup.
 */
using Avalonia.Controls;

namespace SyneRen.DownloadAssistant;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
