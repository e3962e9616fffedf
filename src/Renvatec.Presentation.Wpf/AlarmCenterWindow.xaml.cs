using System.Windows;
using Renvatec.Application;

namespace Renvatec.Presentation.Wpf;

public partial class AlarmCenterWindow : Window
{
    /// <summary>
    /// Binds directly to the given MainViewModel; no separate state is kept here.
    /// </summary>
    public AlarmCenterWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
