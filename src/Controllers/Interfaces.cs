using System.Threading.Tasks;
using Windows.Data.Json;

namespace DraleRel.shared.Controllers
{
    internal interface ISessionDataController
    {
        bool IsEnabled { get; set; }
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
