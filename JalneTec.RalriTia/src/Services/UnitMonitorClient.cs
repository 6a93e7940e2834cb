using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalneTec.RalriTia.WebModel;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// Outcome of a status query against a unit, with the parsed status when the unit supplied one.
    /// </summary>
    public sealed record UnitMonitorResult(
        UnitMonitorOutcome Outcome,
        UnitMonitorStatusModel? Status = null,
        string? Error = null)
    {
        /// <summary>True when the device answered as something the discovery flow can talk to.</summary>
        public bool IsAvailable => Outcome is UnitMonitorOutcome.Ok or UnitMonitorOutcome.Legacy;
    }

    /// <summary>
    /// Queries a unit's status service for its identity, falling back to the legacy status path
    /// served by older builds.
    /// </summary>
    public class UnitMonitorClient
    {
        /// <summary>The current status path.</summary>
        public const string StatusPath = "/api/unitmonitor/status";

        /// <summary>
        /// The status path served by older builds.
        /// </summary>
        public const string LegacyStatusPath = "/api/status";
        
        public const string LegacyNote = "Update this unit to see its details.";

        /// <summary>
        /// Bounds a call to a device that has gone away between its announcement and this call.
        /// </summary>
        static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

        readonly HttpClient httpClient;

        public UnitMonitorClient()
            : this(new SocketsHttpHandler
            {
                // A device on an unreachable subnet should fail at the connect, not hang the whole
                // refresh.
                ConnectTimeout = TimeSpan.FromSeconds(3),

                // Reuse connections, but not forever, so an address handed to a different device is
                // not reached through a connection still open to the one that left it.
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),

                // A redirect could lead to an unrelated host, which is not what the status query means.
                AllowAutoRedirect = false,

                UseProxy = false,
            })
        {
        }

        public UnitMonitorClient(HttpMessageHandler handler)
        {
            // No client-wide timeout, because each request gets its own 5-second limit, linked to
            // the caller's token, in SendAsync.
            httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Reads the unit's status, negotiating down to the legacy path an older build serves.
        /// </summary>
        public async Task<UnitMonitorResult> GetStatusAsync(string host, int port, CancellationToken cancellationToken = default)
        {
            HttpResponseMessage response;
            try
            {
                // 404 or a 200 without a Uuid falls back to the legacy path. Any other non-success
                // status is Refused. A timeout or network error here is NoAnswer, and the legacy
                // path is not tried.
                response = await SendAsync(host, port, StatusPath, cancellationToken);
            }
            catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
            {
                return new UnitMonitorResult(
                    UnitMonitorOutcome.NoAnswer,
                    Error: $"No answer from {Describe(host, port)}");
            }

            using (response)
            {
                // A 404 from the current path means a build whose status lives elsewhere.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return await GetLegacyAsync(host, port, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    return new UnitMonitorResult(
                        UnitMonitorOutcome.Refused,
                        Error: $"HTTP {(int)response.StatusCode} from {Describe(host, port)}");
                }

                // A 200 whose body is not a status payload is treated like an older build.
                UnitMonitorStatusModel? status = null;
                try
                {
                    // The body was already buffered inside SendAsync, because its timeout source
                    // is disposed once SendAsync returns.
                    var body = await response.Content.ReadAsStringAsync(cancellationToken);
                    status = JsonConvert.DeserializeObject<UnitMonitorStatusModel>(body);
                }
                catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException)
                {
                    // Treated as old; the legacy check below decides.
                }

                // A body of null or {} still parses but has no Uuid, so it counts as not a current
                // status.
                if (status is null || string.IsNullOrWhiteSpace(status.Uuid))
                    return await GetLegacyAsync(host, port, cancellationToken);

                return new UnitMonitorResult(UnitMonitorOutcome.Ok, Status: status);
            }
        }

        /// <summary>
        /// Asks the legacy status path; a JSON answer there marks a known older unit.
        /// </summary>
        async Task<UnitMonitorResult> GetLegacyAsync(string host, int port, CancellationToken cancellationToken)
        {
            try
            {
                using (var response = await SendAsync(host, port, LegacyStatusPath, cancellationToken))
                {
                    // MediaType drops parameters, so application/json; charset=utf-8 still
                    // matches.
                    var isJson = string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase);
                    // Any failing status on the legacy path, 404 included, or a non-JSON answer is
                    // Refused.
                    return response.IsSuccessStatusCode && isJson
                        ? new UnitMonitorResult(UnitMonitorOutcome.Legacy)
                        : new UnitMonitorResult(
                            UnitMonitorOutcome.Refused,
                            Error: $"{Describe(host, port)} did not answer as a DMX Core unit");
                }
            }
            catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
            {
                return new UnitMonitorResult(
                    UnitMonitorOutcome.NoAnswer,
                    Error: $"No answer from {Describe(host, port)}");
            }
        }

        async Task<HttpResponseMessage> SendAsync(string host, int port, string path, CancellationToken cancellationToken)
        {
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutCts.CancelAfter(RequestTimeout);
                var uri = new UriBuilder(Uri.UriSchemeHttp, host, port, path).Uri;
                // ResponseContentRead reads the whole body within the 5-second limit. Otherwise a
                // slow body could outlast it.
                return await httpClient.GetAsync(uri, HttpCompletionOption.ResponseContentRead, timeoutCts.Token);
            }
        }

        /// <summary>
        /// True for failures that mean the unit did not answer, including our own timeout but not
        /// a cancellation requested by the caller.
        /// </summary>
        static bool IsNoAnswer(Exception ex, CancellationToken cancellationToken)
        {
            // OperationCanceledException also covers the timeout from CancelAfter. The caller's
            // token tells the two apart. A malformed host counts as no answer, not as an error
            // thrown to the caller.
            return ex is HttpRequestException or IOException or UriFormatException
                || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested);
        }

        static string Describe(string host, int port)
        {
            // A host with a colon is an IPv6 literal and is bracketed, e.g. fe80::1 and 80 give
            // [fe80::1]:80.
            return host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
        }
    }
}
