using DraleRel.shared;
using DraleRel.shared.Controllers;
using DraleRel.shared.Controllers._6._11.x;

namespace DraleRel
{
    public enum AdOrientation
    {
        Landscape,
        Portrait,
        AutoRotate
    }

    /// <summary>
    /// A place in the app where ads are shown. A header-bidding placement keeps up to MaxHbCache
    /// ads precached, each with its own bid token.
    /// </summary>
    public class Placement
    {
        public string referenceId { get; set; }
        public bool IsHeaderBidding { get; set; }
        public int MaxHbCache { get; set; }
    }

    /// <summary>
    /// The SDK instance the app creates with its placements; it starts the controllers of its
    /// namespace.
    /// </summary>
    public class AnalyticsService
    {
        public string NameSpace { get; }
        public Placement[] Placements { get; }
        internal SessionDataController SessionData { get; }
        internal ISdkTokenApiController SdkTokenApi { get; }

        public AnalyticsService(string nameSpace, params Placement[] placements)
        {
            NameSpace = nameSpace;
            Placements = placements;
            SessionData = new SessionDataController(nameSpace);
            SdkTokenApi = InstanceManager.Environemnt[nameSpace].SdkTokenApiController;
            foreach (Placement placement in placements)
            {
                InstanceManager.Environemnt[nameSpace].AdManagers[placement.referenceId] = new AdManager(nameSpace, placement.referenceId);
            }
        }

        /// <summary>
        /// Has the placement's AdManager request an ad; adConfig and isPrecache change nothing here.
        /// </summary>
        internal void InternalLoadAd(string placementId, object adConfig, bool isPrecache)
        {
            InstanceManager.Environemnt[NameSpace].AdManagers[placementId].RequestAd();
        }
    }
}
