/*
 * Shows a polling task's settings in a window bound to it, closed by a button.
 */
using System.Windows;

namespace Renvatec.Presentation.Wpf;

public partial class DataWindowSettingsWindow : Window
{
    public DataWindowSettingsWindow(PollingTaskViewModel task)
    {
        InitializeComponent();
        DataContext = task;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
