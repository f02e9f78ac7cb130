/*
 * Sends HTTP requests for the SDK on the thread pool and keeps a list of those not finished yet.
 * AddRequestAsync adds a NetworkRequest to the shared list and starts SendAsync. For each attempt
 * SendAsync builds a fresh message with BuildMessage and stores the body of the first successful
 * answer in Response. However it ends, it then takes the request off the list. Callers and sending
 * tasks touch the list at the same time, so every access locks it. Response can be relied on only
 * after awaiting AddRequestAsync with waitForResponse set, since otherwise the task ends as soon
 * as the send is started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.Data.Json;

namespace DraleRel.shared
{
    internal enum NetworkRequestMethod
    {
        GET,
        /// <summary>
        /// BuildMessage sends this as POST with a JSON body built from Data, while GET carries no
        /// body.
        /// </summary>
        POSTJSON
    }

    internal class NetworkRequest
    {
        public string Url { get; set; }
        public NetworkRequestMethod Method { get; set; } = NetworkRequestMethod.GET;
        /// <summary>
        /// Only a POSTJSON body is compressed, so a GET ignores this flag.
        /// </summary>
        public bool UseGzip { get; set; }
        public int RetryCount { get; set; }
        /// <summary>
        /// The wait between failed attempts, never before the first one. Left at zero, the retry
        /// follows at once.
        /// </summary>
        public TimeSpan RetryPeriod { get; set; }
        /// <summary>Names the requests of one kind, so that the active ones can be found.</summary>
        public string Group { get; set; }
        /// <summary>The fields of the JSON body of a POSTJSON request.</summary>
        public Dictionary<string, IJsonValue> Data { get; set; }
        /// <summary>
        /// Sent only when not null or empty. It is added without header validation, so the value
        /// goes out as given.
        /// </summary>
        public string UserAgent { get; set; }
        /// <summary>The body of the answer, once one has come.</summary>
        public string Response { get; set; }
    }
}

namespace DraleRel.shared.Network
{
    /// <summary>
    /// Sends requests over HTTP in the background, retrying each one RetryCount times RetryPeriod
    /// apart until the server answers with success, and knows which are still queued or in flight.
    /// </summary>
    internal class NetworkManager
    {
        /// <summary>
        /// One client serves every manager and request. When an attempt runs past 30 seconds it
        /// ends with a TaskCanceledException, which SendAsync counts as a failed attempt.
        /// </summary>
        private static readonly HttpClient s_client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Holds each request from the moment it is queued until its SendAsync finishes. Lookup is
        /// by reference, so one object queued twice appears twice and each send removes one entry.
        /// </summary>
        private readonly List<NetworkRequest> m_activeRequests = new List<NetworkRequest>();
        private readonly Logger m_log;

        public NetworkManager(Logger log)
        {
            m_log = log;
        }

        /// <summary>
        /// Queues the request; with waitForResponse the returned task also waits until it has been
        /// answered or has used up its retries.
        /// </summary>
        public async Task AddRequestAsync(NetworkRequest request, bool waitForResponse = false)
        {
            // The request is added before the send starts, so it can be found at once and the
            // removal in SendAsync's finally cannot come before this add.
            lock (m_activeRequests)
            {
                m_activeRequests.Add(request);
            }
            Task sending = Task.Run(() => SendAsync(request));
            if (waitForResponse)
            {
                await sending;
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while sends change the
        /// list. The entries are the live request objects, and a null group matches requests that
        /// have no Group.
        /// </summary>
        public Task<List<NetworkRequest>> FindActiveRequestsByCidsAsync(string group)
        {
            lock (m_activeRequests)
            {
                return Task.FromResult(m_activeRequests.Where(r => r.Group == group).ToList());
            }
        }

        private async Task SendAsync(NetworkRequest request)
        {
            try
            {
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        // A new message is built for every attempt because HttpClient refuses to
                        // send the same HttpRequestMessage twice.
                        using (HttpRequestMessage message = BuildMessage(request))
                        using (HttpResponseMessage response = await s_client.SendAsync(message))
                        {
                            // Any status outside 2xx is retried just like a network error.
                            if (response.IsSuccessStatusCode)
                            {
                                request.Response = await response.Content.ReadAsStringAsync();
                                return;
                            }
                            m_log.Warn($"{request.Url} answered {(int)response.StatusCode}");
                        }
                    }
                    catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
                    {
                        // Only transport errors and timeouts reach this handler. Any other
                        // exception skips the remaining attempts and is logged by the outer catch.
                        m_log.Warn($"{request.Url} failed: {e.Message}");
                    }

                    // attempt counts from zero, so RetryCount is the number of retries. With
                    // RetryCount 2, attempts 0, 1 and 2 are made and the check gives up after
                    // attempt 2, for three in all. A count of 0 or below gives one attempt.
                    if (attempt >= request.RetryCount)
                    {
                        m_log.Error($"Gave up on {request.Url} after {attempt + 1} attempts.");
                        return;
                    }
                    await Task.Delay(request.RetryPeriod);
                }
            }
            catch (Exception e)
            {
                // Covers exceptions outside the filter. One example is the
                // InvalidOperationException HttpClient throws for a relative or null Url, which is
                // not retried.
                m_log.Error(e.ToString());
            }
            finally
            {
                // Runs on every exit, whether success, giving up or error.
                lock (m_activeRequests)
                {
                    m_activeRequests.Remove(request);
                }
            }
        }

        private static HttpRequestMessage BuildMessage(NetworkRequest request)
        {
            var message = new HttpRequestMessage(request.Method == NetworkRequestMethod.GET ? HttpMethod.Get : HttpMethod.Post, request.Url);
            if (!string.IsNullOrEmpty(request.UserAgent))
            {
                message.Headers.TryAddWithoutValidation("User-Agent", request.UserAgent);
            }
            if (request.Method == NetworkRequestMethod.POSTJSON)
            {
                var body = new JsonObject();
                // A missing Data map is sent as an empty object, {}.
                foreach (var field in request.Data ?? new Dictionary<string, IJsonValue>())
                {
                    body.Add(field.Key, field.Value);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body.Stringify());
                if (request.UseGzip)
                {
                    var zipped = new MemoryStream();
                    // The GZipStream must be disposed before ToArray, because disposing writes the
                    // last block and the gzip footer. ToArray still works on the closed
                    // MemoryStream.
                    using (var gzip = new GZipStream(zipped, CompressionLevel.Optimal))
                    {
                        gzip.Write(bytes, 0, bytes.Length);
                    }
                    bytes = zipped.ToArray();
                }
                message.Content = new ByteArrayContent(bytes);
                // The content type stays application/json even when gzipped. The compression is
                // announced only by Content-Encoding.
                message.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                if (request.UseGzip)
                {
                    message.Content.Headers.ContentEncoding.Add("gzip");
                }
            }
            return message;
        }
    }
}
