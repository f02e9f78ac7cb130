using System;
using System.IO;
using System.Threading.Tasks;
using DraleRel.shared.Models.Storage;
using Windows.Data.Json;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DraleRel.Tests
{
    /// <summary>
    /// Each test works in a namespace of its own, under a local folder of the test run's own.
    /// </summary>
    internal static class TestSdk
    {
        static TestSdk()
        {
            LocalStorage.Root = Path.Combine(Path.GetTempPath(), "DraleRel.Tests", Guid.NewGuid().ToString("N"));
        }

        public static string NewNameSpace() => "test_" + Guid.NewGuid().ToString("N");

        /// <summary>The SDK of a new namespace, once its session database is open.</summary>
        public static async Task<AnalyticsService> NewSdk(params Placement[] placements)
        {
            var sdk = new AnalyticsService(NewNameSpace(), placements);
            await Task.Delay(500);
            return sdk;
        }

        public static JsonObject Json(string text) => JsonValue.Parse(text).GetObject();
    }
}
