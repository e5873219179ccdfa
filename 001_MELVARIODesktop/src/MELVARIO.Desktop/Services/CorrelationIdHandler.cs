namespace MELVARIO.Desktop.Services;

using Microsoft.Extensions.Logging;

/// <summary>
/// DelegatingHandler that stamps every request with an <see cref="OperationCorrelation"/> id on
/// the <see cref="OperationCorrelation.HeaderName"/> header and logs the method, path, status and id.
/// Requests outside a correlation scope get a one-off id and are logged at Debug; requests inside
/// a scope are logged at Information.
/// </summary>
public sealed class CorrelationIdHandler : DelegatingHandler
{
    private readonly ILogger<CorrelationIdHandler> _log;

    public CorrelationIdHandler(ILogger<CorrelationIdHandler> log)
    {
        _log = log;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct)
    {
        // Read once so the header and the log level agree. A one-off id is never stored as the
        // ambient id, so separate calls outside a scope each get a different id.
        var ambient = OperationCorrelation.Current;
        var id = ambient ?? OperationCorrelation.NewId();

        // Replace any pre-set value: TryAddWithoutValidation would otherwise add a second one.
        request.Headers.Remove(OperationCorrelation.HeaderName);
        request.Headers.TryAddWithoutValidation(OperationCorrelation.HeaderName, id);

        var level = ambient is null ? LogLevel.Debug : LogLevel.Information;

        try
        {
            var response = await base.SendAsync(request, ct);

            _log.Log(level, "{Method} {Path} -> {Status} [correlation {CorrelationId}]",
                request.Method, request.RequestUri?.AbsolutePath, (int)response.StatusCode, id);

            return response;
        }
        catch (Exception ex)
        {
            // Cancellation is caught here too and logged at Warning whatever the scope. No status
            // is logged on this path.
            _log.LogWarning("{Method} {Path} failed: {Error} [correlation {CorrelationId}]",
                request.Method, request.RequestUri?.AbsolutePath, ex.Message, id);
            // Rethrown after logging so the caller still sees the original failure.
            throw;
        }
    }
}
