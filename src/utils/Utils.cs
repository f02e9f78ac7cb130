using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraleRel.shared;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.Data.Json;

namespace DraleRel.utils
{
    internal static class Constants
    {
        /// <summary>Added to a namespace to name the group of tracking requests.</summary>
        public const string SdkTpat = "_sdk_tpat";
    }

    internal static class MiscUtils
    {
        /// <summary>Milliseconds since 1970 (UTC).</summary>
        public static long GetTimeStamp() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>The value as the database stores it: a date as its ticks, anything else as it is.</summary>
        public static object ToPrimitiveType(object value) => value is DateTime time ? time.Ticks : value;

        public static string GetCustomNameSpaceForDb(string nameSpace, string name) => nameSpace + name;

        /// <summary>
        /// Runs the action on the UI thread; this host has no UI thread of its own, so the action
        /// runs on the caller's. An exception is logged, not thrown.
        /// </summary>
        public static Task ExecuteActionInUIThreadAsync(Action action, Logger log)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            return Task.CompletedTask;
        }
    }

    internal static class JsonUtils
    {
        /// <summary>
        /// The whole number under key, or defaultValue when it is missing or not a number.
        /// </summary>
        public static int GetIntValueOrDefault(JsonObject json, string key, int defaultValue, Logger log)
        {
            if (!json.ContainsKey(key))
            {
                return defaultValue;
            }
            try
            {
                return (int)json[key].GetNumber();
            }
            catch (Exception)
            {
                log.Warn($"\"{key}\" is not a number; using {defaultValue}.");
                return defaultValue;
            }
        }

        public static Dictionary<string, IJsonValue> JsonToDictionary(JsonObject json)
        {
            var fields = new Dictionary<string, IJsonValue>();
            foreach (string key in json.Keys)
            {
                fields[key] = json[key];
            }
            return fields;
        }

        /// <summary>
        /// Adds the fields that every report carries: platform, OS version, SDK user agent and the
        /// time it was made.
        /// </summary>
        public static void GetStandardData(string nameSpace, Dictionary<string, IJsonValue> data)
        {
            data["platform"] = JsonValue.CreateStringValue("windows");
            data["os_version"] = JsonValue.CreateStringValue(Environment.OSVersion.VersionString);
            data["sdk_user_agent"] = JsonValue.CreateStringValue(InstanceManager.Environemnt[nameSpace].SDKUserAgent);
            data["timestamp"] = JsonValue.CreateNumberValue(MiscUtils.GetTimeStamp());
        }

        /// <summary>The non-blank strings of a JSON array.</summary>
        public static List<string> ExtractUrlsFromJsonArrayIntoList(IJsonValue array)
        {
            var urls = new List<string>();
            foreach (IJsonValue item in array.GetArray())
            {
                string url = item.GetString();
                if (!string.IsNullOrWhiteSpace(url))
                {
                    urls.Add(url);
                }
            }
            return urls;
        }
    }
}
