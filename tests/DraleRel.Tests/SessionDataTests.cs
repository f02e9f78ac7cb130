/*
 * Tests SessionData, which stores SDK events as rows and hands them out as JSON under
 * session_events or as a text report. Most tests first turn recording on with a config response
 * and then remember events. Short sleeps give the rows distinct millisecond timestamps, since the
 * report order is expected to follow time. The last class sets the BI endpoint to a loopback
 * listener and reads the gzipped report that is posted once the limit is reached.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraleRel.shared;
using Xunit;

namespace DraleRel.Tests
{
    public class SessionDataTests
    {
        [Fact]
        public async Task RememberedEventsAreReportedOldestFirst()
        {
            var sdk = await TestSdk.NewSdk();
            var session = sdk.SessionData;
            // A limit of 100 leaves room for every event in this test.
            session.UpdateAfterConfigResponse(new SharedConfig(), sdk, TestSdk.Json("{\"session\":{\"enabled\":true,\"limit\":100}}"));

            session.RememberInitializationStart();
            Thread.Sleep(2);
            session.RememberLoadAdByPublisher("p1");
            Thread.Sleep(2);
            session.RememberOrientationByPublisher(AdOrientation.Portrait);

            var events = (await session.GetJsonReport())["session_events"].GetArray();
            Assert.Equal(new[] { "init", "load_ad", "orientation" }, events.Select(e => e.GetObject()["event"].GetString()));
            Assert.Equal("p1", events[1].GetObject()["placement_id"].GetString());
            Assert.Equal("portrait", events[2].GetObject()["orientation"].GetString());

            // The three events already reported are not repeated, so the next report holds these
            // ten and not thirteen.
            for (int i = 0; i < 10; i++)
            {
                session.RememberAdExpired("e" + i);
            }
            Assert.Equal(10, (await session.GetJsonReport())["session_events"].GetArray().Count);
        }

        [Fact]
        public async Task AnUnreadableDatabaseDropsEvents()
        {
            string nameSpace = TestSdk.NewNameSpace();
            // Writes "{" as the stored row file so that it cannot be parsed when the SDK loads it.
            System.IO.File.WriteAllText(DraleRel.shared.Models.Storage.LocalStorage.PathOf(nameSpace, "SessionDataRow.json"), "{");
            var sdk = new AnalyticsService(nameSpace);
            // Gives the SDK time to try loading the broken file before any event is recorded.
            await Task.Delay(500);
            sdk.SessionData.UpdateAfterConfigResponse(new SharedConfig(), sdk, TestSdk.Json("{\"session\":{\"enabled\":true}}"));
            sdk.SessionData.RememberAdExpired("e1");
            await Task.Delay(100);
            Assert.Empty((await sdk.SessionData.GetJsonReport())["session_events"].GetArray());
        }

        [Fact]
        public async Task NoEndpointKeepsRowsAndDisablingClearsThem()
        {
            var sdk = await TestSdk.NewSdk();
            var session = sdk.SessionData;
            session.UpdateAfterConfigResponse(new SharedConfig(), sdk, TestSdk.Json("{\"session\":{\"enabled\":true}}"));
            session.RememberAdsCachedEvent("e1", true, "a.png");
            // The tests expect a single line here, video_cached : cached, even though the
            // extension is in upper case.
            session.RememberAdsCachedEvent("e2", true, "a.MP4");

            // No BI endpoint is set, so sending gives false and the rows stay, as
            // GetReportAndClear still finds them.
            Assert.False(await session.SendSessionDataReport());
            string report = await session.GetReportAndClear();
            Assert.Contains("video_cached : cached", report);
            Assert.Single(report.Split('\n', System.StringSplitOptions.RemoveEmptyEntries));

            session.RememberAshwidEnabled(true);
            // Turning recording off through config also clears the row added just before.
            session.UpdateAfterConfigResponse(new SharedConfig(), sdk, TestSdk.Json("{\"session\":{\"enabled\":false}}"));
            Assert.Equal(string.Empty, await session.GetReportAndClear());
        }

        [Fact]
        public async Task ConfigTurnsRecordingOnAndALimitBelowOneGivesForty()
        {
            var sdk = await TestSdk.NewSdk();
            var session = sdk.SessionData;
            int configs = 0;
            session.m_onNewConfigReceivedEvent += (sender, e) => configs++;
            // Of these three events, all remembered before any config, the report is expected to
            // hold exactly one.
            session.RememberLoadAdByPublisher("p1");
            session.RememberInitializationStart();
            Thread.Sleep(2);
            session.RememberInitializationStart();

            session.UpdateAfterConfigResponse(new SharedConfig(), sdk, TestSdk.Json("{\"session\":{\"enabled\":true,\"limit\":0}}"));
            Assert.True(configs > 0);
            // A limit of 0 is below one, so the config gives 40.
            Assert.Equal(40, session.SessionDataLimit);
            Assert.Single((await session.GetJsonReport())["session_events"].GetArray());
        }

        [Fact]
        public async Task RowsAboveTheLimitStayForTheNextReport()
        {
            var sdk = await TestSdk.NewSdk();
            var session = sdk.SessionData;
            session.UpdateAfterConfigResponse(new SharedConfig(), sdk, TestSdk.Json("{\"session\":{\"enabled\":true,\"limit\":2}}"));
            foreach (string eventId in new[] { "e1", "e2", "e3" })
            {
                session.RememberAdExpired(eventId);
                Thread.Sleep(2);
            }

            // Only two of the three rows go into a report, and e3 waits for the next one.
            Assert.Equal(2, (await session.GetJsonReport())["session_events"].GetArray().Count);
            Thread.Sleep(50);
            Assert.Contains("e3", await session.GetReportAndClear());

            // A zero limit set directly, rather than through config, still lets both new rows be
            // reported.
            session.SessionDataLimit = 0;
            session.RememberAdExpired("e4");
            Thread.Sleep(2);
            session.RememberAdExpired("e5");
            Assert.Equal(2, (await session.GetJsonReport())["session_events"].GetArray().Count);
        }
    }
}

namespace DraleRel.Tests
{
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using Windows.UI.Core;
    using Windows.UI.Xaml;

    public class SessionDataSendTests
    {
        [Fact]
        public async Task ReachingTheLimitPostsTheGzippedReport()
        {
            int port = 20000 + System.Random.Shared.Next(20000);
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var sdk = await TestSdk.NewSdk();
            // Points the report at the listener, since with no endpoint nothing is sent.
            InstanceManager.Environemnt[sdk.NameSpace].Config.EndpointSdkBi = $"http://127.0.0.1:{port}/bi";
            var session = sdk.SessionData;
            session.UpdateAfterConfigResponse(new SharedConfig(), sdk, TestSdk.Json("{\"session\":{\"enabled\":true,\"limit\":2}}"));

            // Deactivating the window records app_background as the first row. The rewarded event
            // then makes two rows, which reaches the limit and sends the report without an
            // explicit call.
            Window.Current.CoreWindow.RaiseActivated(CoreWindowActivationState.Deactivated);
            Thread.Sleep(2);
            session.RememberUserWasRewarded("e1");

            var context = await listener.GetContextAsync();
            // The body arrives gzipped and is inflated before parsing. Closing the response lets
            // the SDK's request complete.
            string body = new StreamReader(new GZipStream(context.Request.InputStream, CompressionMode.Decompress)).ReadToEnd();
            context.Response.Close();
            var events = TestSdk.Json(body)["session_events"].GetArray();
            Assert.Equal("app_background", events[0].GetObject()["event"].GetString());
            Assert.Equal("e1", events[1].GetObject()["event_id"].GetString());
            // platform is one of the standard fields that GetStandardData adds to each report.
            Assert.Equal("windows", TestSdk.Json(body)["platform"].GetString());
        }
    }
}
