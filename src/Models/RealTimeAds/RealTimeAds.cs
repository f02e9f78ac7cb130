/*
 * Converts between the real-time request fields, their JSON form and the token form.
 * GetRealTimeJsonRequest regroups the controller's flat "request[...]" fields into one nested
 * object. The super-token helpers wrap UTF-8 JSON in base64 or unwrap it, and AdmForRealTimeAd
 * uses them to open a version 2 markup's adm.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Data.Json;

namespace DraleRel.shared.Models.RealTimeAds
{
    internal static class RealTimeAdsJson
    {
        /// <summary>
        /// {"request":{config_extension, ordinal_view, precached_tokens[], sdk_user_agent}}, made
        /// from the fields of the controller's AsRealtimeAdUrlPost.
        /// </summary>
        public static string GetRealTimeJsonRequest(string nameSpace, string placement)
        {
            var request = new JsonObject();
            var tokens = new JsonArray();
            foreach (var field in InstanceManager.Environemnt[nameSpace].SdkTokenApiController.AsRealtimeAdUrlPost(placement))
            {
                // Example: "request[ordinal_view]" gives "ordinal_view". A key that does not match
                // gives an empty name.
                string name = Regex.Match(field.Key, @"^request\[(\w+)\]").Groups[1].Value;
                if (name == "precached_tokens")
                {
                    // The bare key is skipped. Keys such as "request[precached_tokens][0]" add
                    // their values in the order the fields come.
                    if (field.Key != "request[precached_tokens]") tokens.Add(JsonValue.CreateStringValue(field.Value));
                }
                else if (name == "ordinal_view")
                {
                    // The value must be an integer in text, or int.Parse throws.
                    request.Add(name, JsonValue.CreateNumberValue(int.Parse(field.Value)));
                }
                else
                {
                    request.Add(name, JsonValue.CreateStringValue(field.Value));
                }
            }
            // Added even when no token came, as an empty array.
            request.Add("precached_tokens", tokens);
            var root = new JsonObject();
            root.Add("request", request);
            return root.Stringify();
        }
    }

    /// <summary>The V3 token is the base64 of the UTF-8 JSON.</summary>
    internal static class RealTimeAdsSuperToken
    {
        public static string GetSuperToken(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

        public static string DecodeSuperTokenIntoString(string superToken) => Encoding.UTF8.GetString(Convert.FromBase64String(superToken));
    }

    internal static class AdmForRealTimeAd
    {
        /// <summary>The real-time ads JSON that a version 2 markup carries in "adm".</summary>
        public static string GetStringFromAdmRealTime(string markup)
        {
            // A markup without "adm" gives an empty string, and that decodes to an empty string.
            string adm = JsonValue.Parse(markup).GetObject().GetNamedString("adm", string.Empty);
            return RealTimeAdsSuperToken.DecodeSuperTokenIntoString(adm);
        }
    }
}
