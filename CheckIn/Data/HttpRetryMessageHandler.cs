/*
 * Retries a request only when the send throws HttpRequestException, logging each failed try as a
 * warning; responses of any status, cancellation and other exceptions go straight to the caller.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Plugin.CheckIn.Logging;

namespace CheckIn.Data
{
    /// <summary>
    /// Sends a request again when the send itself failed, up to MaxAttempts times.
    /// </summary>
    public class HttpRetryMessageHandler : DelegatingHandler
    {
        private const int MaxAttempts = 3;

        public HttpRetryMessageHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Attempts 1 and 2 that throw are retried; on attempt 3 the when-filter is false, so
            // that exception reaches the caller.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return await base.SendAsync(request, cancellationToken);
                }
                catch (HttpRequestException ex) when (attempt < MaxAttempts)
                {
                    CrossLoggingService.Current.Warn($"Attempt {attempt} of {request.RequestUri} failed: {ex.Message}");
                }
            }
        }
    }
}
