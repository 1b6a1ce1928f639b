/*
 * Counts outgoing HTTP requests in ApiCommunicationState, marks draw fetches and working-time
 * saves as monitored, and reports each outcome as true, false, or null when the response proves
 * neither. BeginRequest runs before sending and CompleteRequest runs in finally with the same
 * operation id, so every begun request is closed even when an exception is thrown.
 */
using TimeTracking.Services;

namespace TimeTracking.API;

public class ApiCommunicationHandler : DelegatingHandler
{
    private readonly ApiCommunicationState state;

    public ApiCommunicationHandler(ApiCommunicationState state)
    {
        this.state = state;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The trailing slash is trimmed so that '/api/draws/' still matches.
        var path = request.RequestUri?.AbsolutePath.TrimEnd('/');
        var isMonitored = (request.Method == HttpMethod.Get && path != null && path.EndsWith("/api/draws", StringComparison.OrdinalIgnoreCase))
            || (request.Method == HttpMethod.Post && path != null && path.EndsWith("/api/working_time/save", StringComparison.OrdinalIgnoreCase));
        var operationId = state.BeginRequest(isMonitored);
        bool? success = null;

        try
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var content = response.Content == null ? null : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // A 2xx response with an empty body or an empty JSON array '[]' leaves success
                // null rather than true.
                if (!string.IsNullOrWhiteSpace(content) && content.Trim() != "[]") success = true;
            }
            else if ((int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                success = false;
            }

            return response;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            success = false;
            throw;
        }
        finally
        {
            state.CompleteRequest(operationId, isMonitored, success);
        }
    }
}
