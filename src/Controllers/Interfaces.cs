/*
 * Declares the two controller contracts for a namespace. One records app and ad events and turns
 * them into session reports. The other builds mediator tokens and real-time request fields, and it
 * parses and acts on bid markup.
 */
using System.Threading.Tasks;
using Windows.Data.Json;

namespace DraleRel.shared.Controllers
{
    internal interface ISessionDataController
    {
        bool IsEnabled { get; set; }
        /// <summary>
        /// The example app calls this after setting the endpoints. It passes the namespace's shared
        /// config and the "config" object from its input.
        /// </summary>
        void UpdateAfterConfigResponse(SharedConfig nc, AnalyticsService zentezaAd, JsonObject reply);
        void RememberInitializationStart();
        void RememberInitializationEnd(bool success);
        void RememberAdAvailableEvent(string eventId, string placement);
        void RememberPlayAdByPublisher(string eventId, long when, bool success);
        void RememberLoadAdByPublisher(string placementId);
        void RememberLoadAdEndByPublisher(string placementId, bool success);
        void RememberOrientationByPublisher(AdOrientation orientation);
        void RememberMuteByPublisher(string eventId, bool muted);
        void RememberWillShowAd(string adId);
        void RememberUserDismissedAd(string adId);
        void RememberAshwidEnabled(bool ashwidEnabled);
        void RememberUserWasRewarded(string eventId);
        void RememberAdsCachedEvent(string eventId, bool foundFileInCache, string url);
        void RememberAdExpired(string eventId);
        Task<string> GetReportAndClear();
        Task<JsonObject> GetJsonReport();
    }
}

namespace DraleRel.shared.Controllers
{
    using System.Collections.Generic;
    using DraleRel.shared.Models.SdkTokenApi;

    internal interface ISdkTokenApiController
    {
        bool IsEnabled { get; set; }
        AdMarkupModel ParseAdMarkup(string markupText);
        /// <summary>
        /// With no target, AdManager posts the fields as they are. RealTimeAdsJson passes a
        /// placement and expects keys shaped like "request[name]".
        /// </summary>
        Dictionary<string, string> AsRealtimeAdUrlPost(string targetPlacement = null);
        /// <summary>
        /// A maxSuperTokenSize of 0 is the default here. The example app passes its input's
        /// max_token_size to the V3 variant.
        /// </summary>
        string GetMediatorTokenV2(string placement = null, long maxSuperTokenSize = 0, bool dontIncrementOrdinal = false);
        string GetMediatorTokenV3(string placement = null, long maxSuperTokenSize = 0, bool dontIncrementOrdinal = false);
        void ResetOrdinalRequestCount();
        Dictionary<string, List<string>> GetAllBidTokensByPlacement(string targetPlacement = null);
        /// <summary>
        /// The example app passes null for endpoints.
        /// </summary>
        void UpdateAfterConfigResponse(SharedConfig nc, AnalyticsService sdk, JsonObject reply, JsonObject endpoints);
        bool AreAssetsBlockedByEventId(string eventId);
        /// <summary>
        /// Takes the placement's AdManager, so parsed ads can end up in that manager's bundles.
        /// </summary>
        bool ParseAdMarkupAndDownloadAdAssets(string placement, AdManager adManager, string headerBiddingMarkup);
        string GetEventIdFromAdMarkup(string adMarkup);
        Task<bool> FireTrackingUrls(List<string> trackingUrls);
        Task PreCacheHBBidTokensAfterInitialization(AnalyticsService zentezaAd, Placement[] placements);
        Task<bool> SaveMediationTokenForBeforeInitialize();
        /// <summary>
        /// Takes an AdBundle whose RequestAd holds an ad's JSON.
        /// </summary>
        void FireWinNotification(AdBundle ad);
    }
}
