/*
 * Code-behind for a license management window: it builds a view model from the given license
 * manager, binds it as the DataContext, and disposes it when the window closes. Each button
 * handler first gathers input or consent through a file dialog or a Yes/No prompt, then hands the
 * chosen path or confirmed action to the view model, which does the work.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Renvatec.Presentation.Wpf;

public partial class LicenseCenterWindow : Window
{
    private readonly LicenseCenterViewModel _viewModel;

    public LicenseCenterWindow(Renvatec.Application.LicenseManager manager)
    {
        InitializeComponent();
        _viewModel = new LicenseCenterViewModel(manager, null);
        DataContext = _viewModel;
        // Disposal is tied to Closed, so the view model lives exactly as long as the window.
        Closed += (_, _) => _viewModel.Dispose();
    }

    private async void ExportOfflineRequest_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = "保存离线激活请求",
            Filter = "RENVATEC 离线请求 (*.mmsreq)|*.mmsreq|JSON 文件 (*.json)|*.json",
            DefaultExt = ".mmsreq",
            AddExtension = true,
            FileName = _viewModel.DeviceName + "-offline.mmsreq"
        };
        // ShowDialog returns a nullable bool, and only an explicit true starts the export, so
        // cancelling does nothing.
        if (dlg.ShowDialog(this) == true)
        {
            await _viewModel.ExportOfflineRequestAsync(dlg.FileName);
        }
    }

    private async void ImportOfflineLicense_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "导入离线许可证",
            Filter = "RENVATEC 许可证 (*.mmslic)|*.mmslic|JSON 文件 (*.json)|*.json"
        };
        if (dlg.ShowDialog(this) == true)
        {
            await _viewModel.ImportOfflineAsync(dlg.FileName);
        }
    }

    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                this,
                "将向授权服务停用当前设备并释放席位。用户工程、CSV 和日志不会删除。是否继续？",
                "停用设备",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // The command runs only on Yes. Unlike the local clear, this prompt warns that the
            // server seat is released.
            _viewModel.DeactivateCommand.Execute(null);
        }
    }

    private void ClearLocal_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                this,
                "仅清除当前 Windows 用户的加密许可证缓存，不会释放服务器席位。是否继续？",
                "清除本机缓存",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            _viewModel.ClearLocalCommand.Execute(null);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
