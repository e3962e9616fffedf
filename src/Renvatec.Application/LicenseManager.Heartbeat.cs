namespace Renvatec.Application;

public sealed partial class LicenseManager
{
    /// <summary>
    /// The start-up heartbeat must not fail start-up: RefreshAsync has already published the
    /// degraded or cleared state before it throws, so the failure is only swallowed here.
    /// </summary>
    private async Task TryRefreshAfterInitializationAsync(CancellationToken cancellationToken)
    {
        try
        {
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }
}
