using Renvatec.Application;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Navigation;

namespace Renvatec.Presentation.Wpf;

/// <summary>离线优先的授权中心。</summary>
public partial class AboutWindow : Window
{
    private readonly LicenseCenterViewModel _viewModel;

    public AboutWindow(LicenseManager manager, ITelemetryService? telemetry = null)
    {
        InitializeComponent();
        _viewModel = new LicenseCenterViewModel(manager, telemetry);
        DataContext = _viewModel;
        // The view model is disposed when the window closes, so each new window must build its
        // own.
        Closed += (_, _) => _viewModel.Dispose();
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // Deactivation runs only on Yes; any other answer leaves the licence untouched.
        if (MessageBox.Show(this, "确定停用当前设备授权并释放席位吗？\n工程、CSV 和日志不会被删除。", 
            "停用本机授权", MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
            MessageBoxResult.Yes)
            _viewModel.DeactivateCommand.Execute(null);
    }

    private async void ImportOffline_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "导入离线许可证",
            Filter = "RENVATEC 离线许可证 (*.mmslic)|*.mmslic|JSON 文件 (*.json)|*.json"
        };
        // A cancelled dialog returns false or null, and nothing is imported.
        if (dialog.ShowDialog(this) == true)
            await _viewModel.ImportOfflineAsync(dialog.FileName);
    }

    private void Website_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URI to the shell so it opens in the default browser; on
            // failure a warning is shown and the event stays unhandled.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"无法打开链接：{ex.GetBaseException().Message}", "打开链接失败", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
