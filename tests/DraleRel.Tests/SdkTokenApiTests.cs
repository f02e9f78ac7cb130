using System;
using System.Text;
using System.Threading.Tasks;
using DraleRel.shared;
using DraleRel.shared.Controllers._6._9.x;
using DraleRel.shared.Models.RealTimeAds;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Xunit;

namespace DraleRel.Tests
{
    public class SdkTokenApiTests
    {
        /// <summary>
        /// Builds an SDK whose placement "hb" holds one ad bundle per given token, in the order
        /// given.
        /// </summary>
        private static async Task<AnalyticsService> SdkWithBidTokens(params string[] tokens)
        {
            var sdk = await TestSdk.NewSdk(new Placement { referenceId = "hb", IsHeaderBidding = true, MaxHbCache = 2 });
            sdk.SdkTokenApi.IsEnabled = true;
            // The config gives config_extension "ext", which the V3 test reads back, and a session
            // timeout of 60. The ordinal test expects a suspension two minutes long to be longer
            // than that timeout.
            sdk.SdkTokenApi.UpdateAfterConfigResponse(new SharedConfig(), sdk, TestSdk.Json("{\"session\":{\"timeout\":60},\"config_extension\":\"ext\"}"), null);
            foreach (string token in tokens)
            {
                // Every markup has the same id "x", so only the bid tokens tell the bundles apart.
                InstanceManager.Environemnt[sdk.NameSpace].AdManagers["hb"].CreateRealtimeHeaderBiddingAdBundleFromMarkup(TestSdk.Json($"{{\"id\":\"x\",\"bid_token\":\"{token}\"}}"));
            }
            return sdk;
        }

        /// <summary>
        /// A super token decodes to a JSON string, and the v3 fields the tests check sit inside its
        /// "request" object.
        /// </summary>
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

            // full is the token made with a limit of 0, so full.Length - 1 is one character too
            // short for it. Under that limit the shrunk token keeps t1, drops t2 and reports
            // ordinal_view 1.
            string full = sdk.SdkTokenApi.GetMediatorTokenV3(null, 0, true);
            var shrunk = Decode(sdk.SdkTokenApi.GetMediatorTokenV3(null, full.Length - 1, true));
            Assert.Equal("t1", shrunk["precached_tokens"].GetArray()[0].GetString());
            Assert.Equal(1, shrunk["ordinal_view"].GetNumber());
            Assert.Equal(1, shrunk["precached_tokens"].GetArray().Count);
            // A limit of 10 is too small even for a token without bid tokens, so the call gives an
            // empty string instead of an oversized token.
            Assert.Equal(string.Empty, sdk.SdkTokenApi.GetMediatorTokenV3(null, 10, true));
        }

        [Fact]
        public async Task V2TokenAndTheTokenSavedForBeforeInitialization()
        {
            // Built directly under the namespace "DraleRel", with one bid token t1.
            var sdk = new AnalyticsService("DraleRel", new Placement { referenceId = "hb", IsHeaderBidding = true, MaxHbCache = 1 });
            sdk.SdkTokenApi.IsEnabled = true;
            InstanceManager.Environemnt["DraleRel"].AdManagers["hb"].CreateRealtimeHeaderBiddingAdBundleFromMarkup(TestSdk.Json("{\"bid_token\":\"t1\"}"));
            // The v2 token is decoded as a whole because its bid_tokens sit at the top level, not
            // inside a request object as in v3.
            var v2 = TestSdk.Json(RealTimeAdsSuperToken.DecodeSuperTokenIntoString(sdk.SdkTokenApi.GetMediatorTokenV2()));
            Assert.Equal("t1", v2["bid_tokens"].GetArray()[0].GetString());

            // The saved token is read back by static controller calls that take no SDK. Passing
            // true as the second argument gives a token without its precached tokens.
            Assert.True(await sdk.SdkTokenApi.SaveMediationTokenForBeforeInitialize());
            Assert.Equal("t1", Decode(await SdkTokenApiController.GetV3MediatorTokenBeforeInitialization(0))["precached_tokens"].GetArray()[0].GetString());
            Assert.Equal(0, Decode(await SdkTokenApiController.GetV3MediatorTokenBeforeInitialization(0, true))["precached_tokens"].GetArray().Count);
        }

        [Fact]
        public async Task OrdinalResetsAfterTheAppStayedAwayLongerThanTheTimeout()
        {
            var sdk = await SdkWithBidTokens();
            Window.Current.CoreWindow.RaiseActivated(CoreWindowActivationState.CodeActivated);
            sdk.SdkTokenApi.GetMediatorTokenV2();
            Window.Current.CoreWindow.RaiseActivated(CoreWindowActivationState.Deactivated);
            Window.Current.CoreWindow.RaiseActivated(CoreWindowActivationState.CodeActivated);
            // The default of -1 makes a missing ordinal_view fail the assertion instead of passing
            // as 0.
            Assert.Equal(1, Decode(sdk.SdkTokenApi.GetMediatorTokenV3()).GetNamedNumber("ordinal_view", -1));

            // Pushing the stored suspension time two minutes back makes the next activation look
            // like a return after the timeout, so the ordinal is expected to start again at 0.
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
            // A version 1 markup names its event id directly, and parsing it leaves that id
            // unblocked.
            Assert.True(api.ParseAdMarkupAndDownloadAdAssets("hb", manager, "{\"version\":1,\"event_id\":\"e1\"}"));
            Assert.False(api.AreAssetsBlockedByEventId("e1"));

            // A version 2 markup wraps base64 of an ads answer. The event id comes from
            // ad_markup.id, and the bid token b2 becomes the placement's only token, since this
            // SDK starts with none.
            string adm = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ads\":[{\"ad_markup\":{\"id\":\"e2\",\"bid_token\":\"b2\"}}]}"));
            string v2 = $"{{\"version\":2,\"adm\":\"{adm}\"}}";
            Assert.True(api.ParseAdMarkupAndDownloadAdAssets("hb", manager, v2));
            Assert.Equal("e2", api.GetEventIdFromAdMarkup(v2));
            Assert.False(api.AreAssetsBlockedByEventId("e2"));
            Assert.Equal(new[] { "b2" }, api.GetAllBidTokensByPlacement("hb")["hb"]);

            // Version 3 and text that is not JSON are both refused with false.
            Assert.False(api.ParseAdMarkupAndDownloadAdAssets("hb", manager, "{\"version\":3,\"event_id\":\"e3\"}"));
            Assert.False(api.ParseAdMarkupAndDownloadAdAssets("hb", manager, "not json"));

            // With e1, e2 and these ten ids, e2 is expected to be blocked again while n0 is not.
            // So only the ten most recently parsed ids stay unblocked.
            for (int n = 0; n < 10; n++)
            {
                api.ParseAdMarkupAndDownloadAdAssets("hb", manager, $"{{\"version\":1,\"event_id\":\"n{n}\"}}");
            }
            Assert.True(api.AreAssetsBlockedByEventId("e2"));
            Assert.False(api.AreAssetsBlockedByEventId("n0"));
        }
    }
}

namespace DraleRel.Tests
{
    using System.Collections.Generic;
    using System.Net;
    using System.Threading;
    using DraleRel.shared;
    using Xunit;

    public class SdkTokenApiNetworkTests
    {
        [Fact]
        public async Task PrecacheLoadsBidTokensAndTrackingUrlsAreFired()
        {
            // A port drawn from 20000 to 39999 makes a clash with another test's listener
            // unlikely.
            int port = 20000 + Random.Shared.Next(20000);
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var paths = new List<string>();
            // Answers every request, whatever its path, with one ad whose id and bid token carry
            // the request's number, counted from 0, and records the paths in arrival order.
            _ = Task.Run(async () =>
            {
                for (int n = 0; ; n++)
                {
                    var context = await listener.GetContextAsync();
                    lock (paths) paths.Add(context.Request.Url.AbsolutePath);
                    byte[] body = System.Text.Encoding.UTF8.GetBytes($"{{\"ads\":[{{\"ad_markup\":{{\"id\":\"a{n}\",\"bid_token\":\"bt{n}\"}}}}]}}");
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
            var placement = new Placement { referenceId = "hb", IsHeaderBidding = true, MaxHbCache = 2 };
            var sdk = await TestSdk.NewSdk(placement);
            InstanceManager.Environemnt[sdk.NameSpace].Config.EndpointAds = $"http://127.0.0.1:{port}/ads";
            sdk.SdkTokenApi.IsEnabled = true;

            // The placement holds two bid tokens, so two requests to /ads are expected, giving bt0
            // and then bt1.
            await sdk.SdkTokenApi.PreCacheHBBidTokensAfterInitialization(sdk, new[] { placement });
            Assert.Equal(new[] { "bt0", "bt1" }, sdk.SdkTokenApi.GetAllBidTokensByPlacement()["hb"]);
            // The request is flattened into form-style keys, so the second precached token sits at
            // request[precached_tokens][1].
            Assert.Equal("bt1", sdk.SdkTokenApi.AsRealtimeAdUrlPost()["request[precached_tokens][1]"]);

            Assert.True(await sdk.SdkTokenApi.FireTrackingUrls(new List<string> { $"http://127.0.0.1:{port}/track" }));
            lock (paths) Assert.Equal(new[] { "/ads", "/ads", "/track" }, paths);

            // The win URL comes from the notification array in RequestAd. The send is not awaited,
            // so the test polls up to 50 times 100 ms, five seconds in all, for a fourth path.
            sdk.SdkTokenApi.FireWinNotification(new AdBundle { RequestAd = $"{{\"notification\":[\"http://127.0.0.1:{port}/win\"]}}" });
            for (int wait = 0; wait < 50 && paths.Count < 4; wait++) await Task.Delay(100);
            lock (paths) Assert.Equal("/win", paths[3]);
        }
    }
}
