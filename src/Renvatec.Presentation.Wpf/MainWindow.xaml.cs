using System.Windows;
using System.Windows.Controls;
using Renvatec.Application;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// Owns the licence manager for the program's lifetime; menu items that need a dialog are handled
/// here and hand the answer to the view model.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LicenseManager _license;
    private readonly ITelemetryService _telemetry;
    private readonly MainViewModel _viewModel;
    private Task? _shutdown;

    public MainWindow(ITelemetryService telemetry)
    {
        InitializeComponent();
        _telemetry = telemetry;
        _license = LicenseRuntime.CreateDefault();
        _viewModel = new MainViewModel(_license, telemetry);
        DataContext = _viewModel;
        _viewModel.AddDevice();
        // The licence loads after the window shows, so a slow cache or heartbeat never delays it.
        Loaded += async (_, _) => await _viewModel.GuardAsync(() => _license.InitializeAsync());
    }

    /// <summary>
    /// Runs once however often it is called: stops polls and recorders, disconnects the devices
    /// and releases the licence manager.
    /// </summary>
    public Task ShutdownAsync() => _shutdown ??= ShutdownCoreAsync();

    private async Task ShutdownCoreAsync()
    {
        await _viewModel.ShutdownAsync();
        _license.Dispose();
    }

    /// <summary>
    /// App.OnExit waits for ShutdownAsync synchronously on the UI thread, where the awaits inside
    /// could never resume; finishing it here first leaves OnExit a completed task.
    /// </summary>
    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || _shutdown is { IsCompleted: true })
        {
            return;
        }

        e.Cancel = true;
        await ShutdownAsync();
        Close();
    }

    private void Navigation_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) =>
        _viewModel.Select(e.NewValue as NavigationNodeViewModel);

    private async void NewProject_Click(object sender, RoutedEventArgs e) => await _viewModel.GuardAsync(_viewModel.NewProjectAsync);

    private async void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        if (PickProjectToOpen() is not { } path)
        {
            return;
        }

        await _viewModel.GuardAsync(async () =>
        {
            if (await _viewModel.OpenProjectAsync(path) is { } layout)
            {
                Left = layout.Left; Top = layout.Top; Width = layout.Width; Height = layout.Height;
                WindowState = layout.Maximized ? WindowState.Maximized : WindowState.Normal;
            }
        });
    }

    private async void SaveProject_Click(object sender, RoutedEventArgs e)
    {
        if (PickProjectToSave() is not { } path)
        {
            return;
        }

        // RestoreBounds keeps the normal size while the window is maximized.
        var bounds = WindowState == WindowState.Maximized ? RestoreBounds : new Rect(Left, Top, Width, Height);
        await _viewModel.GuardAsync(() => _viewModel.SaveProjectAsync(path, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            WindowState == WindowState.Maximized));
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void EditDevice_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedDevice is { } device)
        {
            new DeviceSettingsWindow(device) { Owner = this }.ShowDialog();
        }
    }

    private void AddStation_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedDevice is not { } device)
        {
            return;
        }

        var dialog = new AddStationDialog(_viewModel.ExistingSlaveIds(device)) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _viewModel.AddStation(dialog.SlaveId);
        }
    }

    private void EditDataWindow_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedTask is { } task)
        {
            new DataWindowSettingsWindow(task) { Owner = this }.ShowDialog();
        }
    }

    private async void Write_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedTask is not { } task)
        {
            return;
        }

        await _viewModel.GuardAsync(async () =>
        {
            if (task.CreateWriteRequest() is { } request && AskWriteValue(request) is { } value)
            {
                await task.WriteAsync(request, value);
            }
        });
    }

    private async void StartRecording_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedTask is { } task && PickCsvPath(task.Name) is { } path)
        {
            await _viewModel.GuardAsync(() => { task.StartRecording(path); return Task.CompletedTask; });
        }
    }

    private void BusScan_Click(object sender, RoutedEventArgs e) => new BusScanWindow(_viewModel) { Owner = this }.Show();

    private void CommunicationMonitor_Click(object sender, RoutedEventArgs e) => new CommunicationMonitorWindow(_viewModel) { Owner = this }.Show();

    private void AlarmCenter_Click(object sender, RoutedEventArgs e) => new AlarmCenterWindow(_viewModel) { Owner = this }.Show();

    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow(_license, _telemetry) { Owner = this }.ShowDialog();

    private void LicenseCenter_Click(object sender, RoutedEventArgs e) => new LicenseCenterWindow(_license) { Owner = this }.ShowDialog();

    private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel.SelectedTask is { } task && sender is DataGrid grid)
        {
            task.SelectedRow = grid.SelectedItem as DataRow;
        }
    }
}
