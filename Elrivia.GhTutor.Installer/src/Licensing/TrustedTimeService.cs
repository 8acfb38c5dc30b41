/*
 * Obtains a UTC time from the network instead of the local clock. It reads the Date header from
 * several HTTPS servers in parallel and accepts a result only when at least two distinct hosts
 * agree within 60 seconds. GetUtcNow is the entry point. It serves a cached time for five minutes
 * and otherwise joins or starts one shared background query. QueryNetworkAsync sends
 * ReadSampleAsync to every source under a six-second budget, then EvaluateSamples clusters the
 * samples into a consensus. All shared cache and query state is read and written only under
 * SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        /// A consensus needs samples from at least this many distinct hosts, and this is also the
        /// minimum number of successful samples before clustering is attempted.
        /// </summary>
        private const int RequiredConsensusCount = 2;
        private const int RequestTimeoutMilliseconds = 4000;
        private const int TotalTimeoutMilliseconds = 6000;
        private const int MaximumAcceptedAgeSeconds = 5;
        /// <summary>
        /// A sample joins a cluster when it is within this span of the cluster's earliest sample,
        /// and tied cluster medians must also fall within it.
        /// </summary>
        private static readonly TimeSpan ConsensusWindow = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);
        private static readonly object SyncRoot = new object();
        private static readonly string[] Sources = new[]
        {
            "https://www.baidu.com/",
            "https://www.qq.com/",
            "https://www.aliyun.com/"
        };
        private static readonly HttpClient Client = CreateClient();
        /// <summary>
        /// Holds the consensus time taken when _cacheStopwatch was last restarted, so the current
        /// time is this anchor plus the elapsed time on the monotonic stopwatch and does not depend
        /// on the system clock.
        /// </summary>
        private static DateTimeOffset _cacheAnchorUtc;
        private static Stopwatch _cacheStopwatch;
        /// <summary>
        /// The query that concurrent callers share, or null when none is running.
        /// </summary>
        private static Task<TrustedTimeResult> _inFlight;

        internal static TrustedTimeResult GetUtcNow()
        {
            Task<TrustedTimeResult> current;
            lock (SyncRoot)
            {
                // For example, an anchor of 12:00:00 with 90 seconds elapsed returns 12:01:30, and
                // after five minutes the call falls through to a fresh query.
                if (_cacheStopwatch != null && _cacheStopwatch.Elapsed <= CacheLifetime)
                {
                    return TrustedTimeResult.Success(_cacheAnchorUtc + _cacheStopwatch.Elapsed);
                }
                if (_inFlight == null)
                {
                    // Callers that miss the cache all wait on this single task rather than each
                    // starting its own set of requests.
                    _inFlight = Task.Run(QueryOnce);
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
                // Only the first waiter to reach this point still sees its task as current, so the
                // cache is set once per query and later waiters of the same task skip the update.
                if (ReferenceEquals(_inFlight, current))
                {
                    _inFlight = null;
                    // A failed result leaves the cache untouched, so the next call queries the
                    // network again.
                    if (result != null && result.IsSuccess)
                    {
                        _cacheAnchorUtc = result.UtcNow.ToUniversalTime();
                        if (_cacheStopwatch == null)
                        {
                            _cacheStopwatch = Stopwatch.StartNew();
                        }
                        else
                        {
                            _cacheStopwatch.Restart();
                        }
                    }
                }
            }

            return result ?? TrustedTimeResult.Unavailable("联网校时未返回有效结果，请检查网络后重试。");
        }

        private static TrustedTimeResult QueryOnce()
        {
            try
            {
                // Turns any exception into an Unavailable result, so the shared task completes
                // with a value instead of faulting.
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
                // Every request starts at once, and all of them share the overall cancellation
                // token.
                var requests = Sources.Select(source => ReadSampleAsync(source, total.Token)).ToArray();
                var allRequests = Task.WhenAll(requests);
                TrustedTimeSample[] responses;
                try
                {
                    // ReadSampleAsync catches its own errors, so the combined task normally
                    // completes with failures included in the array, and this race only ends early
                    // when the six-second budget runs out.
                    var completed = await Task.WhenAny(allRequests, Task.Delay(TotalTimeoutMilliseconds)).ConfigureAwait(false);
                    if (!ReferenceEquals(completed, allRequests))
                    {
                        // Cancels the outstanding requests through their linked tokens before
                        // giving up.
                        total.Cancel();
                        return TrustedTimeResult.Unavailable("联网校时超过 6 秒，请检查网络、代理或防火墙后重试。");
                    }
                    responses = await allRequests.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    return TrustedTimeResult.Unavailable("联网校时服务暂时不可用，请检查网络后重试：" + ex.Message);
                }

                return EvaluateSamples(responses);
            }
        }

        private static async Task<TrustedTimeSample> ReadSampleAsync(string source, CancellationToken totalToken)
        {
            var stopwatch = Stopwatch.StartNew();
            // The linked source cancels on either the four-second limit for this request or the
            // overall budget, whichever comes first.
            using (var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(totalToken))
            {
                requestTimeout.CancelAfter(RequestTimeoutMilliseconds);
                try
                {
                    var builder = new UriBuilder(source);
                    // A random query value, together with the no-cache headers, makes a stored
                    // copy from an intermediate cache unlikely.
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
                        // Completes as soon as the headers arrive and the body is never read, so
                        // the stopwatch measures the round trip up to the headers.
                        using (var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, requestTimeout.Token).ConfigureAwait(false))
                        {
                            stopwatch.Stop();
                            if (!response.IsSuccessStatusCode)
                            {
                                return TrustedTimeSample.Failure(source, "HTTP " + ((int)response.StatusCode).ToString());
                            }
                            if (!response.Headers.Date.HasValue)
                            {
                                return TrustedTimeSample.Failure(source, "响应缺少 Date 头");
                            }
                            if (response.Headers.Age.HasValue &&
                                response.Headers.Age.Value > TimeSpan.FromSeconds(MaximumAcceptedAgeSeconds))
                            {
                                return TrustedTimeSample.Failure(source, "响应缓存时间过长");
                            }
                            if (stopwatch.ElapsedMilliseconds > RequestTimeoutMilliseconds)
                            {
                                return TrustedTimeSample.Failure(source, "响应超时");
                            }

                            var sampleTime = response.Headers.Date.Value.ToUniversalTime();
                            if (response.Headers.Age.HasValue) sampleTime += response.Headers.Age.Value;
                            // Adds half the round trip to estimate the server time at arrival: a
                            // Date of 10:00:00, an Age of 2 s and a round trip of 800 ms give
                            // 10:00:02.4.
                            sampleTime += TimeSpan.FromTicks(stopwatch.Elapsed.Ticks / 2);
                            return TrustedTimeSample.Success(source, sampleTime);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    return TrustedTimeSample.Failure(source, "连接超时");
                }
                catch (Exception ex)
                {
                    return TrustedTimeSample.Failure(source, ex.Message);
                }
            }
        }

        private static TrustedTimeResult EvaluateSamples(IEnumerable<TrustedTimeSample> samples)
        {
            // Keeps only successful samples, counts each host once without regard to case by
            // taking its first sample, and sorts the times ascending.
            var ordered = (samples ?? Enumerable.Empty<TrustedTimeSample>())
                .Where(sample => sample != null && sample.IsSuccess && !string.IsNullOrWhiteSpace(sample.Source))
                .GroupBy(sample => GetSourceIdentity(sample.Source), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First().UtcNow.ToUniversalTime())
                .OrderBy(value => value)
                .ToList();

            if (ordered.Count < RequiredConsensusCount)
            {
                return TrustedTimeResult.Unavailable("无法从至少两个独立 HTTPS 时间源完成校时，请检查网络、代理或防火墙后重试。");
            }

            // Each start index forms a cluster from the following sorted samples within the
            // window, and only clusters of two or more are kept. For samples at t, t+30s and
            // t+100s, only [t, t+30s] survives, because t+100s is 70 s from t+30s.
            var clusters = new List<List<DateTimeOffset>>();
            for (var i = 0; i < ordered.Count; i++)
            {
                var cluster = new List<DateTimeOffset>();
                for (var j = i; j < ordered.Count; j++)
                {
                    if (ordered[j] - ordered[i] > ConsensusWindow) break;
                    cluster.Add(ordered[j]);
                }
                if (cluster.Count >= RequiredConsensusCount)
                {
                    clusters.Add(cluster);
                }
            }

            if (clusters.Count == 0)
            {
                return TrustedTimeResult.Inconsistent("独立 HTTPS 时间源结果相差超过 60 秒，授权已安全暂停，请稍后重试。");
            }

            var largest = clusters.Max(cluster => cluster.Count);
            var tied = clusters.Where(cluster => cluster.Count == largest).ToList();
            // The index largest/2 takes the upper middle element for even counts, so in the
            // example above the result is t+30s.
            var firstMedian = tied[0][largest / 2];
            // Equal-sized clusters whose medians are more than the window apart leave no single
            // answer.
            if (tied.Any(cluster => Abs(cluster[largest / 2] - firstMedian) > ConsensusWindow))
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
            // A source's identity is its host name, or the trimmed raw string when it does not
            // parse as an absolute URI.
            return Uri.TryCreate(source, UriKind.Absolute, out uri)
                ? uri.DnsSafeHost
                : (source ?? string.Empty).Trim();
        }

        private static HttpClient CreateClient()
        {
            // With redirects disabled, a 3xx reply fails IsSuccessStatusCode and counts as a
            // failed sample. Cookies are off, and the system default proxy is used.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false,
                UseProxy = true,
                Proxy = WebRequest.DefaultWebProxy
            };
            // This client-wide timeout matches the overall budget and acts as a backstop behind
            // the per-request tokens.
            var client = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = TimeSpan.FromMilliseconds(6000)
            };
            return client;
        }
    }
}
