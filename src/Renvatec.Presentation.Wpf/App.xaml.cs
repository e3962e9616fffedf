using System.Windows;
using System.Windows.Threading;
using Renvatec.Application;

namespace Renvatec.Presentation.Wpf;

public partial class App : System.Windows.Application
{
    private ITelemetryService _telemetry = NullTelemetryService.Instance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hooked before the window exists so any later UI-thread exception is logged and ends the
        // app.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        try
        {
            _telemetry = TelemetryRuntime.CreateDefault();
            // ConfigureAwait(true) keeps the window creation on the UI thread.
            await _telemetry.StartSessionAsync().ConfigureAwait(true);
            MainWindow = new MainWindow(_telemetry);
            MainWindow.Show();
        }
        catch (Exception ex)
        {
            // If CreateDefault threw, _telemetry is still the null service, so tracking here does
            // not throw again.
            _telemetry.Track("application.startup_failed", ExceptionProperties(ex, "startup"));
            ReportStartupFailure(ex);
            await _telemetry.EndSessionAsync("startup_failure").ConfigureAwait(true);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // OnExit cannot await, so shutdown and session end block; any failure is swallowed so
            // base.OnExit still runs.
            if (MainWindow is MainWindow main) main.ShutdownAsync().GetAwaiter().GetResult();
            _telemetry.EndSessionAsync(e.ApplicationExitCode == 0 ? "window_closed" : "application_error")
                .GetAwaiter().GetResult();
            _telemetry.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch { }
        base.OnExit(e);
    }

    private async void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _telemetry.Track("application.unhandled_exception", ExceptionProperties(e.Exception, "runtime"));
        ReportUnhandledFailure(e.Exception);
        // Handled keeps WPF from tearing the process down before shutdown and session end finish.
        e.Handled = true;
        if (MainWindow is MainWindow main) await main.ShutdownAsync();
        await _telemetry.EndSessionAsync("unhandled_exception");
        Shutdown(1);
    }

    private static void ReportUnhandledFailure(Exception ex)
    {
        var message = $"程序运行失败：{ex.GetBaseException().Message}";
        try
        {
            var directory = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ModbusMasterStudio");
            System.IO.Directory.CreateDirectory(directory);
            // Overwrites the previous log, so only the latest failure is kept; write errors are
            // ignored so the message still appears.
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "runtime-error.log"), ex.ToString());
        }
        catch { }
        MessageBox.Show(message, "Modbus Master Studio", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private static void ReportStartupFailure(Exception ex)
    {
        var message = $"程序启动失败：{ex.GetBaseException().Message}";
        try
        {
            var directory = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ModbusMasterStudio");
            System.IO.Directory.CreateDirectory(directory);
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "startup-error.log"), ex.ToString());
        }
        catch { }
        MessageBox.Show(message, "Modbus Master Studio", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private static IReadOnlyDictionary<string, object?> ExceptionProperties(Exception exception, string phase)
    {
        var baseException = exception.GetBaseException();
        // Fingerprint is the first 16 hex characters (8 bytes) of SHA-256 over
        // "FullTypeName|stack", grouping identical failure sites without sending the trace.
        var stack = baseException.GetType().FullName + "|" + baseException.StackTrace;
        var fingerprint = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(stack))).Substring(0, 16);
        return new Dictionary<string, object?>
        {
            ["exceptionType"] = baseException.GetType().Name,
            ["stackFingerprint"] = fingerprint,
            ["phase"] = phase
        };
    }
}
