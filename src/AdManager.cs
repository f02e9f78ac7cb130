/*
 * Requests ads for one placement and keeps the answers as ad bundles whose bid tokens the token
 * code reads back. RequestAd starts a JSON POST to Config.EndpointAds that carries the token
 * controller's real-time fields. It parks the request together with its sending task.
 * PingBundleSynchronously later drains those parked pairs and awaits each send. A reply then
 * either puts the placement to sleep or turns each returned ad_markup into an AdBundle. m_bundles
 * is locked both when a bundle is added and when GetBidTokens reads the bundles, so callers on
 * other threads get a consistent list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel.shared
{
    /// <summary>An ad held for a placement: its JSON, with its "notification" urls and bid token.</summary>
    internal class AdBundle
    {
        public string RequestAd { get; set; }
        public string BidToken { get; set; }
    }

    /// <summary>
    /// Requests ads for one placement from Config.EndpointAds and keeps what comes back:
    /// {"ads":[{"ad_markup":{...}}]} gives ad bundles, {"sleep":seconds} puts the placement to sleep.
    /// </summary>
    internal class AdManager
    {
        private readonly string m_nameSpace;
        private readonly string m_placement;
        private readonly Logger m_log;
        /// <summary>
        /// Nothing in this class removes a bundle, so bid tokens build up with each ad that comes
        /// back.
        /// </summary>
        private readonly List<AdBundle> m_bundles = new List<AdBundle>();
        /// <summary>
        /// Each request is kept with its send task, because its Response can only be read once that
        /// task has finished.
        /// </summary>
        private readonly List<(NetworkRequest request, Task sending)> m_pending = new List<(NetworkRequest, Task)>();
        /// <summary>
        /// Starts at MinValue, so IsSleeping is false until a reply with "sleep" arrives.
        /// </summary>
        private DateTime m_sleepUntil = DateTime.MinValue;

        /// <summary>The group of this placement's ad requests.</summary>
        public string nsRequestAd { get; }

        public AdManager(string nameSpace, string placement)
        {
            m_nameSpace = nameSpace;
            m_placement = placement;
            m_log = InstanceManager.Environemnt[nameSpace].GetLogger<AdManager>();
            nsRequestAd = MiscUtils.GetCustomNameSpaceForDb(nameSpace, "_request_ad_" + placement);
        }

        /// <summary>
        /// Example: a reply of {"sleep":30} read at 12:00:00 UTC keeps this true until 12:00:30.
        /// </summary>
        public bool IsSleeping() => DateTime.UtcNow < m_sleepUntil;

        public List<string> GetBidTokens()
        {
            lock (m_bundles)
            {
                // Bundles made from a markup without "bid_token" store an empty string, and this
                // filter drops those. The list is copied inside the lock, so the caller gets a
                // snapshot.
                return m_bundles.Select(b => b.BidToken).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            }
        }

        /// <summary>Asks the ad endpoint for an ad, with the real-time request fields.</summary>
        public void RequestAd()
        {
            var environment = InstanceManager.Environemnt[m_nameSpace];
            NetworkRequest request = environment.SetDefaultUserAgent(environment.NetworkRequest);
            request.Url = environment.Config.EndpointAds;
            request.Method = NetworkRequestMethod.POSTJSON;
            request.Group = nsRequestAd;
            // Every field goes out as a JSON string and keeps its name from AsRealtimeAdUrlPost,
            // called here with no target placement.
            request.Data = environment.SdkTokenApiController.AsRealtimeAdUrlPost()
                .ToDictionary(f => f.Key, f => (IJsonValue)JsonValue.CreateStringValue(f.Value));
            // The indexer replaces any "placement" field the controller already gave instead of
            // throwing.
            request.Data["placement"] = JsonValue.CreateStringValue(m_placement);
            lock (m_pending)
            {
                m_pending.Add((request, environment.NetworkManager.AddRequestAsync(request, true)));
            }
        }

        /// <summary>Waits for the answers to the requests made so far and reads them.</summary>
        public async Task PingBundleSynchronously()
        {
            List<(NetworkRequest request, Task sending)> pending;
            lock (m_pending)
            {
                // The pairs are copied and cleared under the lock, so requests made while the
                // copied ones are awaited wait for the next call.
                pending = m_pending.ToList();
                m_pending.Clear();
            }
            foreach (var (request, sending) in pending)
            {
                await sending;
                // A request with no response is skipped without a log line.
                if (request.Response == null) continue;
                try
                {
                    JsonObject reply = JsonValue.Parse(request.Response).GetObject();
                    // A sleep reply wins, and any "ads" in the same reply are not read.
                    if (reply.ContainsKey("sleep"))
                    {
                        m_sleepUntil = DateTime.UtcNow.AddSeconds(reply.GetNamedNumber("sleep", 0));
                        continue;
                    }
                    // A reply without "ads", or an ad without "ad_markup", throws here. The catch
                    // below logs it, and the loop goes on with the next request.
                    foreach (IJsonValue ad in reply["ads"].GetArray())
                    {
                        CreateRealtimeHeaderBiddingAdBundleFromMarkup(ad.GetObject()["ad_markup"].GetObject());
                    }
                }
                catch (Exception e)
                {
                    m_log.Error(e.ToString());
                }
            }
        }

        public bool CreateRealtimeHeaderBiddingAdBundleFromMarkup(JsonObject adMarkup)
        {
            lock (m_bundles)
            {
                m_bundles.Add(new AdBundle
                {
                    RequestAd = adMarkup.Stringify(),
                    BidToken = adMarkup.GetNamedString("bid_token", string.Empty)
                });
            }
            // The result is true in every case, because adding a bundle has no failure path here.
            return true;
        }
    }
}
