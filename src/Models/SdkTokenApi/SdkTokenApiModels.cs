using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DraleRel.shared.Models.RealTimeAds;
using Windows.Data.Json;

namespace DraleRel.shared.Models.SdkTokenApi
{
    /// <summary>
    /// Tells whether the app stayed away longer than the session timeout, from the time kept in
    /// PersistentSettings.SdkTokenApiSuspendTimestamp.
    /// </summary>
    internal class TokenApiSessionModel : ModelBase
    {
        public int SessionTimeoutInSeconds { get; set; } = 900;

        public TokenApiSessionModel(string nameSpace) : base(nameSpace)
        {
        }

        public void ResetTicksOnSuspend()
        {
            InstanceManager.Environemnt[m_nameSpace].PersistentSettings.SdkTokenApiSuspendTimestamp = DateTime.UtcNow.Ticks;
        }

        public bool CheckTicksOnResume()
        {
            long away = DateTime.UtcNow.Ticks - InstanceManager.Environemnt[m_nameSpace].PersistentSettings.SdkTokenApiSuspendTimestamp;
            return away > TimeSpan.FromSeconds(SessionTimeoutInSeconds).Ticks;
        }
    }

    internal class OrdinalViewCountModel : ModelBase
    {
        private int m_count;

        public OrdinalViewCountModel(string nameSpace, int initialCount) : base(nameSpace)
        {
            m_count = initialCount;
        }

        public int GetOrdinalRequestCount() => Volatile.Read(ref m_count);
        public void IncrementOrdinalRequestCount() => Interlocked.Increment(ref m_count);
        public void ResetOrdinalRequestCount() => Interlocked.Exchange(ref m_count, 0);
    }

    /// <summary>
    /// The V2 mediator token: base64 of {"ordinal_view":n,"bid_tokens":[...]}, with the bid tokens
    /// of the ads that the namespace's AdManagers hold.
    /// </summary>
    internal class SuperTokenModel : ModelBase
    {
        public SuperTokenModel(string nameSpace) : base(nameSpace)
        {
        }

        /// <summary>
        /// maxSize of 0 or less means no limit; otherwise bid tokens are dropped from the end until
        /// the token fits, and an empty string is returned when it never does.
        /// </summary>
        public string GetMediatorToken(string placement, long maxSize, int ordinal)
        {
            List<string> bidTokens = GetAllBidTokensByPlacement(placement).Values.SelectMany(t => t).ToList();
            while (true)
            {
                var json = new JsonObject();
                json.Add("ordinal_view", JsonValue.CreateNumberValue(ordinal));
                var tokens = new JsonArray();
                bidTokens.ForEach(t => tokens.Add(JsonValue.CreateStringValue(t)));
                json.Add("bid_tokens", tokens);
                string token = RealTimeAdsSuperToken.GetSuperToken(json.Stringify());
                if (maxSize <= 0 || token.Length <= maxSize) return token;
                if (bidTokens.Count == 0) return string.Empty;
                bidTokens.RemoveAt(bidTokens.Count - 1);
            }
        }

        /// <summary>
        /// The bid tokens of the ads each AdManager holds, by placement; only targetPlacement's when
        /// one is given.
        /// </summary>
        public Dictionary<string, List<string>> GetAllBidTokensByPlacement(string targetPlacement)
        {
            var tokens = new Dictionary<string, List<string>>();
            foreach (var manager in InstanceManager.Environemnt[m_nameSpace].AdManagers)
            {
                if (targetPlacement == null || targetPlacement == manager.Key)
                {
                    tokens[manager.Key] = manager.Value.GetBidTokens();
                }
            }
            return tokens;
        }
    }

    /// <summary>
    /// Bid markup: {"version":1,"event_id":...}, or {"version":2,"adm":base64 of the real-time ads
    /// JSON}.
    /// </summary>
    internal class AdMarkupModel : ModelBase
    {
        public int Version { get; private set; }
        public string EventId { get; private set; }
        public string Adm { get; private set; }

        public AdMarkupModel(string nameSpace) : base(nameSpace)
        {
        }

        /// <returns>this, or null when the markup is not a JSON object.</returns>
        public AdMarkupModel ParseAdMarkup(string markupText)
        {
            if (!JsonValue.TryParse(markupText, out JsonValue value) || !(value is JsonObject markup))
            {
                m_log.Error("Ad markup is not a JSON object.");
                return null;
            }
            Version = (int)markup.GetNamedNumber("version", 0);
            EventId = markup.GetNamedString("event_id", string.Empty);
            Adm = markup.GetNamedString("adm", string.Empty);
            return this;
        }

        public bool VerifyMarkupIsGood()
        {
            return Version > 0 && (!string.IsNullOrWhiteSpace(EventId) || !string.IsNullOrWhiteSpace(Adm));
        }
    }
}
