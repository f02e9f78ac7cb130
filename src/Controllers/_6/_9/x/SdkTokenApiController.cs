/*
 * Builds the bidding data an app's mediation layer sends for real-time ads, and feeds parsed bid
 * markup back into ad loading. Two token formats, V2 and V3, are built from the super-token model
 * or the real-time request JSON, stamped with a per-session view ordinal that the window
 * activation handler resets. V3 tokens can be trimmed to a size limit and saved to local storage
 * so that a static call can replay one before the SDK starts. Config replies supply the session
 * timeout and the config extension. Markup parsing unlocks asset downloads through a small locked
 * list of event ids, and tracking and win-notification URLs are queued on the shared network
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Data.Json;
using DraleRel.shared;
using DraleRel.shared.Models.RealTimeAds;
using DraleRel.shared.Models.SdkTokenApi;
using DraleRel.shared.Models.Storage;
using DraleRel;
using DraleRel.utils;
using DraleRel.shared.CrossCuttingConcerns;
using System.Threading.Tasks;
using DraleRel.shared.Network;
using System.Collections.Concurrent;
using DraleRel.shared.Controllers._6._9.x;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace DraleRel.shared.Controllers._6._9.x
{
    internal class SdkTokenApiController: LoggableBase<SdkTokenApiController>, ISdkTokenApiController
    {
        #region FIELDS AND CONSTANTS
        //

        const string k_lastSuperTokenFilename = "lastSdkToken.txt";
        private AnalyticsService m_sdk;
        /// <summary>
        /// Session timeout in seconds, used when the config reply has a "session" object without a
        /// usable "timeout".
        /// </summary>
        const int    k_defaultSessionTimeout = 900;
        /// <summary>
        /// Together with the next constant, precaching waits at most 100 cycles of 300 ms, about 30
        /// seconds, for one placement's pending requests.
        /// </summary>
        const int    k_waitForAdLoadDelay = 300;
        const int    k_maxNumberOfWaitsForAdDelay = 100;
        /// <summary>
        /// Markup versions handled by ParseAdMarkupAndDownloadAdAssets; any other version is
        /// rejected.
        /// </summary>
        const int k_headerBiddingVersion1 = 1;
        const int k_realTimeHeaderBiddingVersion2 = 2;
        const string k_precached_tokens = "precached_tokens";
        const string k_request = "request";


        public bool IsEnabled { get; set; }
        private TokenApiSessionModel m_sessionModel;
        private OrdinalViewCountModel m_ordinalViewCountModel;
        private SuperTokenModel m_superTokenModel;
        /// <summary>
        /// Event ids whose asset downloads are allowed, oldest first, capped at 10 entries; every
        /// read and write goes through m_lockEventIdsObject.
        /// </summary>
        private List<string> m_unblockedEventIds = new List<string>();
        private object m_lockEventIdsObject = new object();
        /// <summary>
        /// Static, so it is shared by all instances and counts views requested through
        /// GetV3MediatorTokenBeforeInitialization; the constructor passes its value to the ordinal
        /// model.
        /// </summary>
        private static int s_viewCountBeforeInitialization = 0;
        /// <summary>
        /// Filled from the config reply's "config_extension" and posted as
        /// request[config_extension]; stays empty until a config reply arrives.
        /// </summary>
        private string m_realtimeAdConfigExtension = string.Empty;
        
        //
        #endregion

        #region SINGLETON
        //

        public SdkTokenApiController(string nameSpace) : base(nameSpace)
        {
            try
            {
                // Any exception here is only logged, so later fields may stay null and later calls
                // then fail inside their own catch blocks.
                m_sessionModel = new TokenApiSessionModel(nameSpace);
                m_ordinalViewCountModel = new OrdinalViewCountModel(nameSpace, s_viewCountBeforeInitialization);
                m_superTokenModel = new SuperTokenModel(nameSpace);
                // The activation listener is attached on the UI thread, since Window.Current is
                // tied to the UI thread's window.
                MiscUtils.ExecuteActionInUIThreadAsync(AddCoreWindowEventListener, m_log);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());

            }
        }

        /// <summary>
        /// Tracks app focus for the session: deactivation records the suspend time, and activation
        /// asks the session model whether the view ordinal should restart.
        /// </summary>
        private void CoreWindow_Activated(CoreWindow sender, WindowActivatedEventArgs args)
        {

            try
            {
                if (args.WindowActivationState == CoreWindowActivationState.Deactivated)
                {
                    m_sessionModel.ResetTicksOnSuspend();
                }
                else
                {
                    // When the session model returns true, the ordinal count restarts, so the next
                    // token carries the reset value instead of the old count.
                    if (m_sessionModel.CheckTicksOnResume())
                    {
                        ResetOrdinalRequestCount();
                    }

                    // The activation time is stored in persistent settings on every
                    // non-deactivated activation, whether or not the ordinal was reset.
                    InstanceManager.Environemnt[m_nameSpace].PersistentSettings.SdkTokenApiSuspendTimestamp = DateTime.UtcNow.Ticks;
                }
            }
            catch (Exception e)
            {
                m_log?.Error(e.ToString());
            }
        }


        //
        #endregion

        #region API CALLS
        //


        /// <summary>
        /// Returns a parsed AdMarkup
        /// </summary>
        /// <param name="markupText">string: the Markup</param>
        /// <returns>AdMarkupModel, or null if there was a problem.</returns>
        public AdMarkupModel ParseAdMarkup(string markupText)
        {
            AdMarkupModel model = new AdMarkupModel(m_nameSpace);
            return model.ParseAdMarkup(markupText);
        }



        /// <summary>
        /// Builds form fields for a real-time ad request; it reads the ordinal but does not
        /// increment it, and returns null if anything throws.
        /// </summary>
        public Dictionary<string, string> AsRealtimeAdUrlPost(string targetPlacement = null)
        { 
            try
            { 
                int ordinalViewCount = m_ordinalViewCountModel.GetOrdinalRequestCount();
                
                var urlPostData = new Dictionary<string, string>
                { 
                    {"request[config_extension]", m_realtimeAdConfigExtension},
                    {"request[ordinal_view]", ordinalViewCount.ToString() }
                };


                //Add all our not yet used up tokens, for every placement we have
                Dictionary<string,List<string>> tokensByPlacement =  GetAllBidTokensByPlacement(targetPlacement);
                // The index runs across all placements, so placement A with two tokens and B with
                // one yields request[precached_tokens][0], [1] and [2].
                int transactionIndex = 0;
                foreach (var placementName in tokensByPlacement.Keys) 
                {
                    if (tokensByPlacement[placementName].Count > 0)
                    {
                        foreach (var bidToken in tokensByPlacement[placementName])
                        {
                            urlPostData.Add($"request[precached_tokens][{transactionIndex}]", bidToken);   
                            transactionIndex++;
                        }
                    }
                }

                // With no tokens the field is sent once, unindexed, with the literal value "[]".
                if (transactionIndex == 0)
                {
                    urlPostData.Add("request[precached_tokens]", "[]");
                    m_log?.Warn($"We don't have any bid tokens.  HB endpoint may return 204 if this is a precache (non-Realtime) Ad.");
                }

                urlPostData.Add("request[sdk_user_agent]", InstanceManager.Environemnt[m_nameSpace].SDKUserAgent);

                return urlPostData;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                return null;
            }
        }
        /// <summary>
        /// The token is built with the ordinal read before the increment, so a count of 3 puts 3 in
        /// the token and leaves 4 for the next call.
        /// </summary>
        public string GetMediatorTokenV2(string placement = null, long maxSuperTokenSize = 0, bool dontIncrementOrdinal = false)
        {
            
            var mediatorToken = m_superTokenModel.GetMediatorToken(placement, maxSuperTokenSize, m_ordinalViewCountModel.GetOrdinalRequestCount());
            if (!dontIncrementOrdinal)
            {
                m_ordinalViewCountModel.IncrementOrdinalRequestCount();
            }
            return mediatorToken;
        }




        /// <summary>
        /// maxSuperTokenSize of 0 or less means no size limit; otherwise bid tokens are dropped
        /// from the end until the encoded token fits.
        /// </summary>
        public string GetMediatorTokenV3(string placement = null, long maxSuperTokenSize = 0, bool dontIncrementOrdinal = false)
        {

            string jsonString = RealTimeAdsJson.GetRealTimeJsonRequest(m_nameSpace, placement);
            string superToken = RealTimeAdsSuperToken.GetSuperToken(jsonString);

            if (maxSuperTokenSize > 0)
            {
                // Each pass parses the current JSON, removes the last precached token and
                // re-encodes; with three tokens that are still too large, the string shrinks to
                // two, then one, then the method returns an empty string.
                while(superToken.Length > maxSuperTokenSize)
                {
                    // Requires "request" and "precached_tokens" in the JSON; if either is missing,
                    // the exception propagates to the caller.
                    var root = JsonValue.Parse(jsonString).GetObject();
                    var requestJson = root[k_request].GetObject();
                    var precachedArray = requestJson[k_precached_tokens].GetArray();
                    int numBidTokens = precachedArray.Count;

                    // Removing a token only helps while more than one remains, so a single token
                    // that is still too large ends the attempt with an empty string.
                    if (numBidTokens <= 1)
                    {
                        m_log.Error("Mediator Token is too big, and getting rid of bid tokens won't help.");
                        return String.Empty;
                    }

                    precachedArray.RemoveAt(numBidTokens - 1);
                    jsonString = root.Stringify();
                    superToken = RealTimeAdsSuperToken.GetSuperToken(jsonString);
                    
                }
            }

            // The increment happens only after a token has been returned successfully, so a failed
            // size fit does not consume a view.
            if (!dontIncrementOrdinal)
            {
                m_ordinalViewCountModel.IncrementOrdinalRequestCount();
            }

            return superToken;
        }


        /// <summary>
        /// Static replay path used before the SDK starts: decodes the saved V3 token, overwrites
        /// its ordinal_view and re-encodes it.
        /// </summary>
        public static async Task<string> GetV3MediatorTokenBeforeInitialization(long maxSuperTokenSize, bool removeOldBidTokens = false)
        {
            // The counter goes up before any check, so even a call that finds no saved token
            // counts as a view; on the third call ordinal_view becomes 3.
            s_viewCountBeforeInitialization++;

            try
            {
                string savedV3token = await GetSavedSuperToken();
                if (string.IsNullOrWhiteSpace(savedV3token)) return string.Empty;

                string json = RealTimeAdsSuperToken.DecodeSuperTokenIntoString(savedV3token);
                JsonValue value = null;
                // Undecodable content yields an empty string, and so does any exception from the
                // catch below.
                if (!JsonValue.TryParse(json, out value)) return string.Empty;

                var realtimeAdJsonObject = value.GetObject();
                var innerRequestObject = realtimeAdJsonObject[k_request].GetObject();
                innerRequestObject.SetNamedValue("ordinal_view", JsonValue.CreateNumberValue(s_viewCountBeforeInitialization));

                // Clearing the saved bid tokens keeps only the request context, which prevents
                // tokens bound to earlier bids from being replayed.
                if (removeOldBidTokens)
                {
                    innerRequestObject[k_precached_tokens].GetArray().Clear();
                }


                return RealTimeAdsSuperToken.GetSuperToken(realtimeAdJsonObject.Stringify());
            }
            catch (Exception) { }

            return string.Empty;
        }
        internal int GetOrdinalRequestCount()
        {
            return m_ordinalViewCountModel.GetOrdinalRequestCount();
        }

        public void ResetOrdinalRequestCount()
        {
            try
            {
                m_ordinalViewCountModel.ResetOrdinalRequestCount();
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }

        }

        internal void IncrementOrdinalRequestCount()
        {

            m_ordinalViewCountModel.IncrementOrdinalRequestCount();
        }

        /// <summary>
        /// Returns an empty dictionary when the API is disabled or the model throws, so callers can
        /// iterate the result without a null check.
        /// </summary>
        public Dictionary<string,List<string>> GetAllBidTokensByPlacement(string targetPlacement = null)
        {
            Dictionary<string, List<string>> bidTokens = new Dictionary<string, List<string>>();

            try
            {

                if (!IsEnabled)
                {
                    m_log.Warn("Can't get BidTokens because Sdk Token Api is disabled.");
                    return bidTokens;
                }
                return m_superTokenModel.GetAllBidTokensByPlacement(targetPlacement);

            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }

            return bidTokens;

        }


        /// <summary>
        /// Stores the SDK reference and reads the session timeout and config extension from the
        /// config reply; errors are logged and do not escape.
        /// </summary>
        public void UpdateAfterConfigResponse(SharedConfig nc, AnalyticsService sdk, JsonObject reply, JsonObject endpoints)
        {
            try 
            {
                m_sdk = sdk;

                ReadConfigResponse(nc, reply, endpoints);
            }
            catch(Exception e)
            {
                m_log.Error(e.ToString());
            }
        }


        private void ReadConfigResponse(SharedConfig nc, JsonObject reply, JsonObject endpoints)
        {
            try
            {
                // The "session" object is optional; when it is absent, the timeout keeps its
                // current value rather than falling back to the default.
                JsonObject sessionConfig = reply.GetNamedObject("session", null);
                if (sessionConfig != null)
                {
                    m_sessionModel.SessionTimeoutInSeconds = JsonUtils.GetIntValueOrDefault(sessionConfig, "timeout", k_defaultSessionTimeout, m_log);
                }

                m_realtimeAdConfigExtension = reply.GetNamedString("config_extension", String.Empty);
            }
            catch(Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// An id counts as blocked until UnblockAssetsDownloadByEventId has added it; if the check
        /// throws, the result is false.
        /// </summary>
        public bool AreAssetsBlockedByEventId(string eventId)
        {
            try
            {
                lock (m_lockEventIdsObject)
                {
                    return !m_unblockedEventIds.Contains(eventId);
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Routes markup by version: version 1 only unlocks its event id and returns whether that
        /// id was new, while version 2 unlocks the inner ad's id and then builds an ad bundle from
        /// the markup.
        /// </summary>
        public bool ParseAdMarkupAndDownloadAdAssets(string placement, 
                                                     AdManager adManager, 
                                                     string headerBiddingMarkup)
        {
            try
            {
                AdMarkupModel adMarkupModel = ParseAdMarkup(headerBiddingMarkup);


                // The markup must pass its own verification before any id is unlocked.
                if (!adMarkupModel.VerifyMarkupIsGood()) return false;

                if (adMarkupModel.Version == k_headerBiddingVersion1)
                {
                    return UnblockAssetsDownloadByEventId(adMarkupModel.EventId);
                }
                else if (adMarkupModel.Version == k_realTimeHeaderBiddingVersion2)
                {
                    // The unlock result is ignored here, because a repeated id must still let the
                    // ad bundle be created.
                    UnblockAssetsDownloadByEventId(GetEventIdFromAdMarkup(headerBiddingMarkup));
                    return PretendAdMarkupIsAnAdsResponse(placement, adManager, headerBiddingMarkup);
                }
                else
                {
                    m_log.Error("Bad Ad Markup Version!");
                    return false;
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                return false;
            }
        }


        /// <summary>
        /// For version 2 the id comes from the inner ad JSON's "id" field, and null is returned if
        /// that JSON can't be extracted; other versions use the markup's EventId.
        /// </summary>
        public string GetEventIdFromAdMarkup(string adMarkup)
        {
           
            var parsedMarkup = InstanceManager.Environemnt[m_nameSpace].SdkTokenApiController.ParseAdMarkup(adMarkup);
            if (parsedMarkup.Version == k_realTimeHeaderBiddingVersion2)
            {
                var actualAd = GetAdJsonFromAdMarkup(adMarkup);
                if (actualAd == null) return null;
                return actualAd["id"].GetString();
            }
            else return parsedMarkup.EventId;
         
        }

        /// <summary>
        /// Decodes the real-time markup into JSON and returns ads[0].ad_markup; a missing key or an
        /// empty array throws and is turned into null.
        /// </summary>
        private JsonObject GetAdJsonFromAdMarkup(string headerBiddingMarkup)
        {
            try
            {
               
                string stringFromAdmRealTime = AdmForRealTimeAd.GetStringFromAdmRealTime(headerBiddingMarkup);
                JsonValue json = null;
                if (!JsonValue.TryParse(stringFromAdmRealTime, out json))
                {
                    m_log.Error("Can't convert Realtime Ad Markup into JSON!");
                    return null;
                }

                var jsonObject = json.GetObject();
                var adMetaData = jsonObject["ads"].GetArray()[0].GetObject();

                return adMetaData["ad_markup"].GetObject();

            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                return null;
            }
        }

        private bool PretendAdMarkupIsAnAdsResponse(string placement, AdManager adManager, string headerBiddingMarkup)
        {
            var adMarkupObject = GetAdJsonFromAdMarkup(headerBiddingMarkup);
            if (adMarkupObject == null) return false;
            return adManager.CreateRealtimeHeaderBiddingAdBundleFromMarkup(adMarkupObject);
        }

        /// <summary>
        /// Returns true only when a non-blank id is newly added; blank or already listed ids return
        /// false.
        /// </summary>
        private bool UnblockAssetsDownloadByEventId(string eventId)
        {
            try
            {
                lock (m_lockEventIdsObject)
                {
                    if (!String.IsNullOrWhiteSpace(eventId) &&
                        !m_unblockedEventIds.Contains(eventId))
                    {
                        m_unblockedEventIds.Add(eventId);
                        // The list stays at ten ids at most: adding an eleventh removes the entry
                        // at index 0, the oldest one.
                        while (m_unblockedEventIds.Count > 10) {
                            m_unblockedEventIds.RemoveAt(0);
                        }
                        
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                return false;
            }
        }


        /// <summary>
        /// Queues one request per URL and awaits each enqueue in order; a null list returns false,
        /// and an empty list sends nothing and also returns false.
        /// </summary>
        public async Task<bool> FireTrackingUrls(List<string> trackingUrls)
        {
            try 
            { 

                if (trackingUrls == null) 
                { 
                    m_log.Error("No Mediator Tracking urls to fire.");
                    return false;
                }
                else
                {
                    foreach (var url in trackingUrls)
                    {
                        // A new request object is taken from the environment for each URL and
                        // given the tracking group and critical retry settings before its URL is
                        // set.
                        NetworkRequest request = InstanceManager.Environemnt[m_nameSpace].SetDefaultUserAgent(InstanceManager.Environemnt[m_nameSpace].NetworkRequest);    
                        request.Group = m_nameSpace + Constants.SdkTpat;
                        request.RetryCount = InstanceManager.Environemnt[m_nameSpace].RetryAttemptCritical;
                        request.RetryPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForSoftError;
                        request.Url = url;
                      
                            
                        await InstanceManager.Environemnt[m_nameSpace].NetworkManager.AddRequestAsync(request, true);
                    }

                    return trackingUrls.Count > 0;

                   }

            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }


            return false;
        }


        /// <summary>
        /// For each header-bidding placement, loads up to MaxHbCache precache ads one after
        /// another, with each load meant to yield a fresh bid token.
        /// </summary>
        public async Task PreCacheHBBidTokensAfterInitialization(AnalyticsService zentezaAd, Placement[] placements)
        {
            try 
            { 
                
                var adManagers = InstanceManager.Environemnt[m_nameSpace].AdManagers;
                NetworkManager nm = InstanceManager.Environemnt[m_nameSpace].NetworkManager;

                int count = placements.Length;

                for (int i = 0; i<count; ++i) 
                { 

                    //Only for header bidding placements
                    if (placements[i].IsHeaderBidding) 
                    { 

                        for (int cacheCounter = 0; cacheCounter < placements[i].MaxHbCache; cacheCounter++) 
                        { 

                            string currentPlacement = placements[i].referenceId;

                            // Break leaves only this placement's cache loop, so the remaining
                            // placements are still processed.
                            if (!adManagers.ContainsKey(currentPlacement)) 
                            { 
                                m_log.Error($"Header bidding can't get bid token because AdManager doesn't exist for {currentPlacement}"); 
                                break;
                            }
                            
                            //Wait for any active/sleeping ad requests.
                            int numberOfWaitCycles = 0;
                            // Waits while the placement's ad manager has active requests, for at
                            // most 100 cycles and only while the manager isn't sleeping, pinging
                            // the bundle each cycle before the 300 ms delay.
                            while(nm.FindActiveRequestsByCidsAsync(adManagers[currentPlacement].nsRequestAd).GetAwaiter().GetResult().Count > 0 && 
                                  numberOfWaitCycles < k_maxNumberOfWaitsForAdDelay &&
                                  !adManagers[currentPlacement].IsSleeping())
                            {
                                 await adManagers[currentPlacement].PingBundleSynchronously();
                                 await Task.Delay(k_waitForAdLoadDelay);
                                 numberOfWaitCycles++;
                            }


                            // A sleeping placement stops its remaining precaches, whether sleep
                            // began before or during the wait.
                            if (adManagers[currentPlacement].IsSleeping())
                            {
                                m_log.Warn( $"HB Placement {currentPlacement} is sleeping;  we can't precache {placements[i].MaxHbCache} Ads");
                                break;
                            }

                            // Only the first precache of a placement pings the bundle before
                            // loading, while every load is followed by a ping.
                            if (cacheCounter == 0) 
                            {
                                await adManagers[currentPlacement].PingBundleSynchronously();
                            }

                            //Load our Precache Ad - this will give us a unique new Bid Token from the ADMarkup
                            zentezaAd.InternalLoadAd(currentPlacement, null, true);

                            await adManagers[currentPlacement].PingBundleSynchronously();
                            currentPlacement = null; 

                        }
                    }
                }

                adManagers = null;
                nm = null;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }


        /// <summary>
        /// Overwrites the token file under this instance's namespace; a blank token is rejected and
        /// logged, and nothing is written.
        /// </summary>
        private async Task<bool> SaveLastSuperToken(string superToken)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(superToken))
                {
                    m_log.Error("We don't have a supertoken yet, so we can't save it.");
                    return false;
                }

                ZentezaFileHandle file = await LocalStorage.CreateOrOpenFile(m_nameSpace, k_lastSuperTokenFilename);
                await file.OverwriteFile(superToken);
                return true;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Static, so it can't use an instance namespace and reads the file under the fixed name
        /// "DraleRel".
        /// </summary>
        private static async Task<string> GetSavedSuperToken()
        {
            ZentezaFileHandle file = await LocalStorage.CreateOrOpenFile("DraleRel", k_lastSuperTokenFilename);
            return await file.ReadContents();
        }


        /// <summary>
        /// Builds a V3 token without size limit or ordinal increment, so saving a token does not
        /// count as a view.
        /// </summary>
        public async Task<bool> SaveMediationTokenForBeforeInitialize()
        {
            try
            {
                var superToken = GetMediatorTokenV3(null, 0, true);
                return await SaveLastSuperToken(superToken);
            }
            catch (Exception e)
            {
                m_log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Reads URLs from the "notification" field of the ad's request JSON and sends them on a
        /// background task that is not awaited, so the caller returns right away.
        /// </summary>
        public void FireWinNotification(AdBundle ad)
        {
            try
            {
                var adJson = JsonValue.Parse(ad.RequestAd).GetObject();
                List<string> urls = new List<string>();
                if (adJson.ContainsKey("notification"))
                {
                    urls = JsonUtils.ExtractUrlsFromJsonArrayIntoList(adJson["notification"]);

                    if (urls.Count <= 0) return;

                    // Errors inside the background task are caught and logged there, because no
                    // caller observes the task.
                    Task.Run(async () =>
                    {
                        try
                        {
                            foreach (var url in urls)
                            {
                                var serverRequest = InstanceManager.Environemnt[m_nameSpace].SetDefaultUserAgent(InstanceManager.Environemnt[m_nameSpace].NetworkRequest);
                                serverRequest.Url = url;
                                serverRequest.Group = $"{m_nameSpace}{Constants.SdkTpat}";
                                serverRequest.RetryCount = InstanceManager.Environemnt[m_nameSpace].RetryAttemptCritical;
                                serverRequest.RetryPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForSoftError;
                                await InstanceManager.Environemnt[m_nameSpace].NetworkManager.AddRequestAsync(serverRequest, false);
                                m_log.Info($"Fired Win Notification {url}");
                            }
                        }
                        catch (Exception e)
                        {
                            m_log.Error(e.ToString());
                        }

                    });

                }

            }
            catch (Exception e)
            {
                m_log.Exception(e);
            }

        }
        /// <summary>
        /// Unsubscribing first means repeated calls still leave exactly one Activated handler.
        /// </summary>
        private void AddCoreWindowEventListener()
        {
            CoreWindow window = Windows.UI.Xaml.Window.Current.CoreWindow;
            window.Activated -= CoreWindow_Activated;
            window.Activated += CoreWindow_Activated;
        }
        //
        #endregion
        

    }
}
