// Example app: does the app's part for the SDK and calls each of its parts against the stand-in ad
// server and BI endpoint in stubs/Server.
// Usage: Example [port] [input file]   (defaults: 5080 and input.json beside the program)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DraleRel;
using DraleRel.shared;
using DraleRel.shared.Controllers._6._9.x;
using DraleRel.shared.Models.RealTimeAds;
using DraleRel.utils;
using Windows.Data.Json;
using Windows.UI.Core;
using Windows.UI.Xaml;

const string nameSpace = "DraleRel";
string server = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "5080")}";
// The second argument overrides the input path, and the file must hold a JSON object.
JsonObject input = JsonValue.Parse(File.ReadAllText(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "input.json"))).GetObject();
// Null when the input has no "config". This object goes to both config updates, and its "session"
// object later sets how long the app stays away.
JsonObject config = input.GetNamedObject("config", null);
// Falls back to 0 when the input has no max_token_size.
long maxTokenSize = (long)input.GetNamedNumber("max_token_size", 0);
// Each placement takes "id", "header_bidding" (false if absent) and "max_hb_cache" (0 if absent,
// and the cast drops any fraction).
Placement[] placements = input["placements"].GetArray().Select(p => p.GetObject()).Select(p => new Placement
{
    referenceId = p.GetNamedString("id", null),
    IsHeaderBidding = p.GetNamedBoolean("header_bidding", false),
    MaxHbCache = (int)p.GetNamedNumber("max_hb_cache", 0)
}).ToArray();
// First throws unless at least one placement bids. Every per-placement call below uses this id.
string hb = placements.First(p => p.IsHeaderBidding).referenceId;
// Its activation events are raised by hand below to act out the app leaving and coming back.
CoreWindow window = Window.Current.CoreWindow;

// A static call made before any SDK instance exists. It reads what a previous run stored through
// SaveMediationTokenForBeforeInitialize.
Show("token saved by the last run, read before initialization", Decode(await SdkTokenApiController.GetV3MediatorTokenBeforeInitialization(maxTokenSize)));

// Creates the session controller and one AdManager for each placement in this namespace's
// environment.
var sdk = new AnalyticsService(nameSpace, placements);
var environment = InstanceManager.Environemnt[nameSpace];
var session = sdk.SessionData;
// Cast to the class, since GetOrdinalRequestCount and IncrementOrdinalRequestCount are not on
// ISdkTokenApiController.
var tokens = (SdkTokenApiController)sdk.SdkTokenApi;
await Task.Delay(500); // the session database opens in the background
Show("report sent before the BI endpoint is set (a mistake the SDK checks for)", await session.SendSessionDataReport());
// Both endpoints are set on the shared config, which AdManager reads on each request.
environment.Config.EndpointSdkBi = server + "/bi";
environment.Config.EndpointAds = server + "/ads";

// Subscribed before the config update below, so a raise during that update is printed.
session.m_onNewConfigReceivedEvent += (sender, e) => Console.WriteLine("config received");
session.UpdateAfterConfigResponse(environment.Config, sdk, config);
tokens.UpdateAfterConfigResponse(environment.Config, sdk, config, null);
// Set after UpdateAfterConfigResponse, so it stays true whatever that call set.
tokens.IsEnabled = true;

Record(() => window.RaiseActivated(CoreWindowActivationState.CodeActivated));
Record(() => session.RememberInitializationStart());
Record(() => session.RememberInitializationStart()); // a second init is not recorded
Record(() => session.RememberInitializationEnd(true));
Record(() => session.RememberOrientationByPublisher(AdOrientation.Landscape));
Record(() => session.RememberAshwidEnabled(true));
Record(() => session.RememberLoadAdByPublisher(hb));
Record(() => session.RememberLoadAdEndByPublisher(hb, true));
Record(() => session.RememberAdAvailableEvent("event-1", hb));
Record(() => session.RememberAdsCachedEvent("event-1", true, "http://127.0.0.1/video.mp4"));
Record(() => session.RememberAdsCachedEvent("event-1", true, "http://127.0.0.1/image.png")); // only .mp4 is recorded
Record(() => session.RememberWillShowAd("event-1"));
Record(() => session.RememberPlayAdByPublisher("event-1", MiscUtils.GetTimeStamp(), true));
Record(() => session.RememberMuteByPublisher("event-1", true));
Record(() => session.RememberUserWasRewarded("event-1"));
Record(() => session.RememberUserDismissedAd("event-1"));
Record(() => session.RememberAdExpired("event-2"));
Show("text report of the rows left after the row limit sent the others", await session.GetReportAndClear());

await tokens.PreCacheHBBidTokensAfterInitialization(sdk, placements);
// Prints "placement: token, token" groups, joined by "; ".
Show("bid tokens by placement after precaching", string.Join("; ", tokens.GetAllBidTokensByPlacement().Select(p => $"{p.Key}: {string.Join(", ", p.Value)}")));
// These are the same fields AdManager.RequestAd posts and RealTimeAdsJson regroups.
Show($"real-time ad request of {hb}", string.Join("; ", tokens.AsRealtimeAdUrlPost(hb).Select(f => $"{f.Key}={f.Value}")));

// Read before and after the token getters, which are called without dontIncrementOrdinal, to show
// how they change the count.
Show("ordinal view count", tokens.GetOrdinalRequestCount());
Show("V2 token", Decode(tokens.GetMediatorTokenV2()));
Show("V3 token", Decode(tokens.GetMediatorTokenV3()));
Show($"V3 token within {maxTokenSize} characters", Decode(tokens.GetMediatorTokenV3(null, maxTokenSize)));
Show("ordinal view count", tokens.GetOrdinalRequestCount());
tokens.ResetOrdinalRequestCount();
Show("ordinal view count after a reset", tokens.GetOrdinalRequestCount());
// Raised once after the reset, so the read after the away period can tell a cleared count from an
// unchanged one.
tokens.IncrementOrdinalRequestCount();
Record(() => window.RaiseActivated(CoreWindowActivationState.Deactivated));
// Sleeps the session timeout plus one second, 900 + 1 = 901 when the config gives no timeout.
// Example: a timeout of 2 sleeps 3 seconds, so the away time exceeds the limit.
Thread.Sleep(TimeSpan.FromSeconds(config["session"].GetObject().GetNamedNumber("timeout", 900) + 1));
Record(() => window.RaiseActivated(CoreWindowActivationState.PointerActivated));
Show("ordinal view count after the app was away longer than the session timeout", tokens.GetOrdinalRequestCount());
// Stores the token that the static read on the next line, and the one at start-up, return.
Show("token saved for before initialization", await tokens.SaveMediationTokenForBeforeInitialize());
Show("saved token read before initialization", Decode(await SdkTokenApiController.GetV3MediatorTokenBeforeInitialization(maxTokenSize)));

// The server returns bid markup for the header-bidding placement.
string markup = await new HttpClient().GetStringAsync($"{server}/markup?placement={hb}");
string eventId = tokens.GetEventIdFromAdMarkup(markup);
// Checked before and after the parse below, so the two lines show what parsing changed.
Show($"assets of {eventId} blocked", tokens.AreAssetsBlockedByEventId(eventId));
Show($"v2 markup parsed into an ad of {hb}", tokens.ParseAdMarkupAndDownloadAdAssets(hb, environment.AdManagers[hb], markup));
Show($"assets of {eventId} blocked", tokens.AreAssetsBlockedByEventId(eventId));
// Each entry must be a JSON string, or GetString throws.
foreach (IJsonValue other in input["markups"].GetArray())
{
    Show($"markup {other.GetString()} parsed", tokens.ParseAdMarkupAndDownloadAdAssets(hb, environment.AdManagers[hb], other.GetString()));
}

// Decodes the markup's base64 "adm" and takes the first ad's ad_markup object.
JsonObject ad = JsonValue.Parse(AdmForRealTimeAd.GetStringFromAdmRealTime(markup)).GetObject()["ads"].GetArray()[0].GetObject()["ad_markup"].GetObject();
tokens.FireWinNotification(new AdBundle { RequestAd = ad.Stringify() });
// The ad's "tracking" array becomes the url list fired here.
Show("tracking urls fired", await tokens.FireTrackingUrls(JsonUtils.ExtractUrlsFromJsonArrayIntoList(ad["tracking"])));

Show("session report sent", await session.SendSessionDataReport());
// Recorded after the report was sent, so the JSON report shows what was kept since then.
Record(() => session.RememberLoadAdByPublisher(hb));
Show("JSON report", (await session.GetJsonReport()).Stringify());
Record(() => session.RememberLoadAdByPublisher(hb));
// A config whose only content turns session data off.
session.UpdateAfterConfigResponse(environment.Config, sdk, JsonValue.Parse("{\"session\":{\"enabled\":false}}").GetObject());
Show("JSON report after a config that disables session data", (await session.GetJsonReport()).Stringify());
Thread.Sleep(1000); // lets the background requests reach the server

// A null result prints as empty text after the colon.
static void Show(string what, object result) => Console.WriteLine($"{what}: {result}");

// Rows are reported in the order of their millisecond, so the app's events are a few milliseconds apart.
static void Record(Action action)
{
    action();
    Thread.Sleep(3);
}

// An empty token prints "(none)". Any other token is base64-decoded and read as UTF-8.
static string Decode(string token) => token.Length > 0 ? RealTimeAdsSuperToken.DecodeSuperTokenIntoString(token) : "(none)";
