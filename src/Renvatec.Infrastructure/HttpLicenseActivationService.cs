using System.Net.Http.Json;
using System.Text.Json;
using Renvatec.Application;

namespace Renvatec.Infrastructure;

/// <summary>
/// Online activation client: each call posts its request record as JSON under baseUri and reads a
/// LicenseServiceResult back. A refusal carries the service's error code, so LicenseManager can
/// tell a revoked licence from an unreachable service.
/// </summary>
public sealed class HttpLicenseActivationService(HttpClient client, Uri baseUri) : ILicenseActivationService, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public bool IsConfigured => true;

    public Task<LicenseServiceResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken) =>
        PostAsync<LicenseServiceResult>("v1/licenses/activate", request, cancellationToken);

    public Task<LicenseServiceResult> RefreshAsync(LicenseRefreshRequest request, CancellationToken cancellationToken) =>
        PostAsync<LicenseServiceResult>("v1/licenses/refresh", request, cancellationToken);

    public Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken) =>
        PostAsync<JsonElement>("v1/licenses/deactivate", request, cancellationToken);

    private async Task<T> PostAsync<T>(string path, object request, CancellationToken cancellationToken)
    {
        using var content = JsonContent.Create(request, request.GetType(), options: JsonOptions);
        using var response = await client.PostAsync(new Uri(baseUri, path), content, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            LicenseServiceError? error = null;
            try
            {
                error = await response.Content.ReadFromJsonAsync<LicenseServiceError>(JsonOptions, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException)
            {
                // A body that is not the service's error record still reports the HTTP status.
            }

            throw new LicenseServiceException(
                string.IsNullOrWhiteSpace(error?.Message) ? $"授权服务拒绝了请求（HTTP {(int)response.StatusCode}）。" : error.Message,
                string.IsNullOrWhiteSpace(error?.Error) ? $"http_{(int)response.StatusCode}" : error.Error,
                response.StatusCode);
        }

        if (response.Content.Headers.ContentLength == 0)
        {
            return default!;
        }

        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? throw new JsonException("The license service returned an empty result.");
    }

    public void Dispose() => client.Dispose();

    private sealed record LicenseServiceError(string? Error, string? Message);
}
