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
        }
    }
}
