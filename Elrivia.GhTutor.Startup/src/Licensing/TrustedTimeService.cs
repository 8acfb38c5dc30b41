/*
 * Gets the current UTC time from HTTPS servers instead of the local clock, for use in license
 * checks. GetUtcNow serves a cached value extended by a stopwatch for five minutes. Otherwise it
 * starts or joins one shared background query. That query requests every configured source in
 * parallel, turns each response's Date header into a latency-corrected sample, and passes the
 * samples to EvaluateSamples to reach a consensus time. Successful results reset the cache anchor
 * under SyncRoot, while Unavailable and Inconsistent results are returned without being cached.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Elrivia.GhTutor.Licensing
{
    internal static class TrustedTimeService
    {
        /// <summary>
        /// At least this many distinct hosts must agree within ConsensusWindow before a time is
        /// accepted.
        /// </summary>
        private const int RequiredConsensusCount = 2;
        private const int RequestTimeoutMilliseconds = 4000;
        /// <summary>
        /// Budget for one whole query round, used both as the Task.Delay race in QueryNetworkAsync
        /// and as the HttpClient timeout.
        /// </summary>
        private const int TotalTimeoutMilliseconds = 6000;
        /// <summary>
        /// A response served from a cache older than this is rejected, because its Date header no
        /// longer reflects the present.
        /// </summary>
        private const int MaximumAcceptedAgeSeconds = 5;
        private static readonly TimeSpan ConsensusWindow = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);
        private static readonly object SyncRoot = new object();
        private static readonly string[] Sources = new string[] { "https://www.baidu.com/", "https://www.qq.com/", "https://www.aliyun.com/" };
        private static readonly HttpClient Client = CreateClient();
        /// <summary>
        /// Network time at the moment _cacheStopwatch was last restarted. Cached reads add the
        /// stopwatch's elapsed time, so changing the local clock does not affect them.
        /// </summary>
        private static DateTimeOffset _cacheAnchorUtc;
        private static System.Diagnostics.Stopwatch _cacheStopwatch;
        /// <summary>
        /// One query shared by every caller that arrives while a refresh is running, and guarded by
        /// SyncRoot.
        /// </summary>
        private static Task<TrustedTimeResult> _inFlight;

        internal static TrustedTimeResult GetUtcNow()
        {
            Task<TrustedTimeResult> current;
            lock (SyncRoot)
            {
                // A null stopwatch means no query has succeeded yet.
                if (_cacheStopwatch != null && _cacheStopwatch.Elapsed <= CacheLifetime)
                {
                    return TrustedTimeResult.Success(_cacheAnchorUtc + _cacheStopwatch.Elapsed);
                }
                if (_inFlight == null)
                {
                    _inFlight = Task.Run<TrustedTimeResult>(new Func<TrustedTimeResult>(QueryOnce));
                }
                current = _inFlight;
            }
            TrustedTimeResult result;
            try
            {
                result = current.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                result = TrustedTimeResult.Unavailable("联网校时失败，请检查网络后重试：" + ex.Message);
            }
            lock (SyncRoot)
            {
                // Only a caller whose task is still the current in-flight one clears it and
                // updates the cache. Other waiters on the same task find it already cleared and
                // skip this, so the anchor is set once per query.
                if (object.ReferenceEquals(_inFlight, current))
                {
                    _inFlight = null;
                    if (result != null && result.IsSuccess)
                    {
                        // Example: a result of 10:00:00 UTC makes a call three minutes later
                        // return 10:03:00 without contacting the network.
                        _cacheAnchorUtc = result.UtcNow.ToUniversalTime();
                        if (_cacheStopwatch == null) { _cacheStopwatch = System.Diagnostics.Stopwatch.StartNew(); }
                        else { _cacheStopwatch.Restart(); }
                    }
                }
            }
            return result ?? TrustedTimeResult.Unavailable("联网校时未返回有效结果，请检查网络后重试。");
        }

        private static TrustedTimeResult QueryOnce()
        {
            try
            {
                return QueryNetworkAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return TrustedTimeResult.Unavailable("联网校时失败，请检查网络后重试：" + ex.Message);
            }
        }

        private static async Task<TrustedTimeResult> QueryNetworkAsync()
        {
            using (var total = new CancellationTokenSource(TotalTimeoutMilliseconds))
            {
                // Every source is queried at once, and all requests share the total cancellation
                // token.
                var tasks = Sources.Select(source => ReadSampleAsync(source, total.Token)).ToArray();
                var allRequests = Task.WhenAll(tasks);
                TrustedTimeSample[] observed;
                try
                {
                    // Races all requests against the overall deadline. If the delay wins,
                    // cancelling the shared token aborts any request still running, and the
                    // samples already gathered are discarded.
                    var winner = await Task.WhenAny(allRequests, Task.Delay(TotalTimeoutMilliseconds)).ConfigureAwait(false);
                    if (!ReferenceEquals(winner, allRequests))
                    {
                        total.Cancel();
                        return TrustedTimeResult.Unavailable("联网校时超过 6 秒，请检查网络、代理或防火墙后重试。");
                    }
                    observed = await allRequests.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    return TrustedTimeResult.Unavailable("联网校时服务暂时不可用，请检查网络后重试：" + ex.Message);
                }
                return EvaluateSamples(observed);
            }
        }

        private static async Task<TrustedTimeSample> ReadSampleAsync(string source, CancellationToken totalToken)
        {
            var elapsed = System.Diagnostics.Stopwatch.StartNew();
            using (var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(totalToken))
            {
                requestTimeout.CancelAfter(RequestTimeoutMilliseconds);
                try
                {
                    var builder = new UriBuilder(source);
                    // A fresh random query value on each request keeps intermediate caches from
                    // answering with a stored page.
                    builder.Query = "azh_time=" + Guid.NewGuid().ToString("N");
                    using (var request = new HttpRequestMessage(HttpMethod.Get, builder.Uri))
                    {
                        request.Headers.CacheControl = new CacheControlHeaderValue
                        {
                            NoCache = true,
                            NoStore = true,
                            MaxAge = TimeSpan.Zero
                        };
                        request.Headers.Pragma.ParseAdd("no-cache");
                        request.Headers.UserAgent.ParseAdd("ElriviaGhTutor-TrustedTime/0.2.23");
                        // ResponseHeadersRead completes as soon as the headers arrive, since only
                        // headers are needed and the body is never read.
                        using (var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestTimeout.Token).ConfigureAwait(false))
                        {
                            // Stopped when the headers arrive, so elapsed holds the round trip
                            // used for the latency correction below.
                            elapsed.Stop();
                            if (!response.IsSuccessStatusCode)
                            {
                                return TrustedTimeSample.Failure(source, "HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
                            }
                            if (!response.Headers.Date.HasValue)
                            {
                                return TrustedTimeSample.Failure(source, "响应缺少 Date 头");
                            }
                            if (response.Headers.Age.HasValue && response.Headers.Age.Value > TimeSpan.FromSeconds(MaximumAcceptedAgeSeconds))
                            {
                                return TrustedTimeSample.Failure(source, "响应缓存时间过长");
                            }
                            // Rejects a response that arrived after the per-request limit but was
                            // not cancelled.
                            if (elapsed.ElapsedMilliseconds > RequestTimeoutMilliseconds)
                            {
                                return TrustedTimeSample.Failure(source, "响应超时");
                            }
                            // Estimate = Date + Age + half the round trip. Example: Date 12:00:00,
                            // Age 2 s and a round trip of 300 ms give 12:00:02.150.
                            var result = response.Headers.Date.Value.ToUniversalTime();
                            if (response.Headers.Age.HasValue) { result = result + response.Headers.Age.Value; }
                            result = result + TimeSpan.FromTicks(elapsed.Elapsed.Ticks / 2);
                            return TrustedTimeSample.Success(source, result);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Raised when either the per-request token or the total token is cancelled.
                    return TrustedTimeSample.Failure(source, "连接超时");
                }
                catch (Exception ex)
                {
                    return TrustedTimeSample.Failure(source, ex.Message);
                }
            }
        }

        private static TrustedTimeResult EvaluateSamples(System.Collections.Generic.IEnumerable<TrustedTimeSample> samples)
        {
            // Keeps the first successful sample per host, with hosts compared case-insensitively,
            // and sorts the samples so clusters can be scanned in order.
            var distinct = (samples ?? Enumerable.Empty<TrustedTimeSample>())
                .Where(sample => sample != null && sample.IsSuccess && !string.IsNullOrWhiteSpace(sample.Source))
                .GroupBy(sample => GetSourceIdentity(sample.Source), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First().UtcNow.ToUniversalTime())
                .OrderBy(value => value)
                .ToList();
            if (distinct.Count < RequiredConsensusCount)
            {
                return TrustedTimeResult.Unavailable("无法从至少两个独立 HTTPS 时间源完成校时，请检查网络、代理或防火墙后重试。");
            }
            // Each candidate is the run of sorted samples that starts at i and stays within
            // ConsensusWindow of sample i, and runs shorter than two are dropped. Example:
            // 10:00:00, 10:00:30 and 10:02:00 yield the single candidate [10:00:00, 10:00:30].
            var candidates = new System.Collections.Generic.List<System.Collections.Generic.List<DateTimeOffset>>();
            for (int i = 0; i < distinct.Count; i++)
            {
                var cluster = new System.Collections.Generic.List<DateTimeOffset>();
                for (int j = i; j < distinct.Count; j++)
                {
                    if (distinct[j] - distinct[i] > ConsensusWindow) { break; }
                    cluster.Add(distinct[j]);
                }
                if (cluster.Count >= RequiredConsensusCount)
                {
                    candidates.Add(cluster);
                }
            }
            if (candidates.Count == 0)
            {
                return TrustedTimeResult.Inconsistent("独立 HTTPS 时间源结果相差超过 60 秒，授权已安全暂停，请稍后重试。");
            }
            var largest = candidates.Max(cluster => cluster.Count);
            var largestCandidates = candidates.Where(cluster => cluster.Count == largest).ToList();
            // Index largest/2 gives the median for odd sizes and the upper middle value for even
            // sizes, so in the example it picks 10:00:30.
            var firstMedian = largestCandidates[0][largest / 2];
            // When several clusters share the largest size, each of their middle values must lie
            // within the window of the first one. Otherwise no unique time can be chosen and the
            // result is Inconsistent.
            if (largestCandidates.Any(cluster => Abs(cluster[largest / 2] - firstMedian) > ConsensusWindow))
            {
                return TrustedTimeResult.Inconsistent("独立 HTTPS 时间源无法形成唯一时间共识，授权已安全暂停，请稍后重试。");
            }
            return TrustedTimeResult.Success(firstMedian);
        }

        private static TimeSpan Abs(TimeSpan value)
        {
            return value < TimeSpan.Zero ? value.Negate() : value;
        }

        private static string GetSourceIdentity(string source)
        {
            Uri uri;
            // Grouping by host makes two URLs on the same host count as one source. A string that
            // is not an absolute URI is used trimmed, as it stands.
            return Uri.TryCreate(source, UriKind.Absolute, out uri) ? uri.DnsSafeHost : (source ?? string.Empty).Trim();
        }

        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false,
                UseProxy = true,
                Proxy = WebRequest.DefaultWebProxy
            };
            var client = new HttpClient(handler, true)
            {
                Timeout = TimeSpan.FromMilliseconds(TotalTimeoutMilliseconds)
            };
            return client;
        }
    }
}
