/*
 * Binds a settings window to the given device view model.
 */
using System.Windows;

namespace Renvatec.Presentation.Wpf;

public partial class DeviceSettingsWindow : Window
{
    public DeviceSettingsWindow(DeviceViewModel device) { InitializeComponent(); DataContext = device; }
}
