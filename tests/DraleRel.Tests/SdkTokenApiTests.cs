using System;
using System.Text;
using System.Threading.Tasks;
using DraleRel.shared;
using DraleRel.shared.Models.RealTimeAds;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Xunit;

namespace DraleRel.Tests
{
    public class SdkTokenApiTests
    {
        private static async Task<AnalyticsService> SdkWithBidTokens(params string[] tokens)
        {
            var sdk = await TestSdk.NewSdk(new Placement { referenceId = "hb", IsHeaderBidding = true, MaxHbCache = 2 });
            sdk.SdkTokenApi.IsEnabled = true;
            sdk.SdkTokenApi.UpdateAfterConfigResponse(new SharedConfig(), sdk, TestSdk.Json("{\"session\":{\"timeout\":60},\"config_extension\":\"ext\"}"), null);
            foreach (string token in tokens)
            {
                InstanceManager.Environemnt[sdk.NameSpace].AdManagers["hb"].CreateRealtimeHeaderBiddingAdBundleFromMarkup(TestSdk.Json($"{{\"id\":\"x\",\"bid_token\":\"{token}\"}}"));
            }
            return sdk;
        }

        private static Windows.Data.Json.JsonObject Decode(string token) =>
            TestSdk.Json(RealTimeAdsSuperToken.DecodeSuperTokenIntoString(token))["request"].GetObject();

        [Fact]
        public async Task V3TokenCarriesTheRequestAndShrinksByDroppingBidTokens()
        {
            var sdk = await SdkWithBidTokens("t1", "t2");
            var request = Decode(sdk.SdkTokenApi.GetMediatorTokenV3());
            Assert.Equal("ext", request["config_extension"].GetString());
            Assert.Equal(0, request["ordinal_view"].GetNumber());
            Assert.Equal(2, request["precached_tokens"].GetArray().Count);

            string full = sdk.SdkTokenApi.GetMediatorTokenV3(null, 0, true);
            var shrunk = Decode(sdk.SdkTokenApi.GetMediatorTokenV3(null, full.Length - 1, true));
            Assert.Equal("t1", shrunk["precached_tokens"].GetArray()[0].GetString());
            Assert.Equal(1, shrunk["ordinal_view"].GetNumber());
            Assert.Equal(1, shrunk["precached_tokens"].GetArray().Count);
            Assert.Equal(string.Empty, sdk.SdkTokenApi.GetMediatorTokenV3(null, 10, true));
        }

        [Fact]
        public async Task OrdinalResetsAfterTheAppStayedAwayLongerThanTheTimeout()
        {
            var sdk = await SdkWithBidTokens();
            Window.Current.CoreWindow.RaiseActivated(CoreWindowActivationState.CodeActivated);
            sdk.SdkTokenApi.GetMediatorTokenV2();
            Window.Current.CoreWindow.RaiseActivated(CoreWindowActivationState.Deactivated);
            Window.Current.CoreWindow.RaiseActivated(CoreWindowActivationState.CodeActivated);
            Assert.Equal(1, Decode(sdk.SdkTokenApi.GetMediatorTokenV3()).GetNamedNumber("ordinal_view", -1));

            InstanceManager.Environemnt[sdk.NameSpace].PersistentSettings.SdkTokenApiSuspendTimestamp = DateTime.UtcNow.AddMinutes(-2).Ticks;
            Window.Current.CoreWindow.RaiseActivated(CoreWindowActivationState.PointerActivated);
            Assert.Equal(0, Decode(sdk.SdkTokenApi.GetMediatorTokenV3()).GetNamedNumber("ordinal_view", -1));
        }

        [Fact]
        public async Task MarkupUnblocksItsEventIdAndV2MakesAnAdBundle()
        {
            var sdk = await SdkWithBidTokens();
            var api = sdk.SdkTokenApi;
            var manager = InstanceManager.Environemnt[sdk.NameSpace].AdManagers["hb"];
            Assert.True(api.ParseAdMarkupAndDownloadAdAssets("hb", manager, "{\"version\":1,\"event_id\":\"e1\"}"));
            Assert.False(api.AreAssetsBlockedByEventId("e1"));

            string adm = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ads\":[{\"ad_markup\":{\"id\":\"e2\",\"bid_token\":\"b2\"}}]}"));
            string v2 = $"{{\"version\":2,\"adm\":\"{adm}\"}}";
            Assert.True(api.ParseAdMarkupAndDownloadAdAssets("hb", manager, v2));
            Assert.Equal("e2", api.GetEventIdFromAdMarkup(v2));
            Assert.False(api.AreAssetsBlockedByEventId("e2"));
            Assert.Equal(new[] { "b2" }, api.GetAllBidTokensByPlacement("hb")["hb"]);

            Assert.False(api.ParseAdMarkupAndDownloadAdAssets("hb", manager, "{\"version\":3,\"event_id\":\"e3\"}"));
            Assert.False(api.ParseAdMarkupAndDownloadAdAssets("hb", manager, "not json"));
        }
    }
}
