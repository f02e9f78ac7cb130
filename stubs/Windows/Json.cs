// Stand-in for the UWP Windows.Data.Json API, which does not exist on net10.0. It has only the
// members this project calls, and hands the work on to System.Text.Json.Nodes: each object below
// wraps a node, so a change made through one wrapper is seen through every other.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Nodes = System.Text.Json.Nodes;

namespace Windows.Data.Json
{
    public interface IJsonValue
    {
        string Stringify();
        string GetString();
        double GetNumber();
        bool GetBoolean();
        JsonArray GetArray();
        JsonObject GetObject();
    }

    public class JsonValue : IJsonValue
    {
        internal readonly Nodes.JsonNode Node;

        internal JsonValue(Nodes.JsonNode node) { Node = node; }

        internal static IJsonValue Wrap(Nodes.JsonNode node) => node switch
        {
            Nodes.JsonObject o => new JsonObject(o),
            Nodes.JsonArray a => new JsonArray(a),
            _ => new JsonValue(node)
        };

        // A node can have one parent only, so one that already has a parent is copied.
        internal static Nodes.JsonNode Unwrap(IJsonValue value)
        {
            Nodes.JsonNode node = ((JsonValue)value).Node;
            return node?.Parent == null ? node : node.DeepClone();
        }

        public static JsonValue CreateStringValue(string value) => new JsonValue(Nodes.JsonValue.Create(value));
        public static JsonValue CreateNumberValue(double value) => new JsonValue(Nodes.JsonValue.Create(value));
        public static JsonValue CreateBooleanValue(bool value) => new JsonValue(Nodes.JsonValue.Create(value));

        public static JsonValue Parse(string input) => (JsonValue)Wrap(Nodes.JsonNode.Parse(input));

        public static bool TryParse(string input, out JsonValue result)
        {
            try
            {
                result = Parse(input);
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        public string Stringify() => Node?.ToJsonString() ?? "null";
        public string GetString() => Node.GetValue<string>();
        public double GetNumber() => Node.GetValue<double>();
        public bool GetBoolean() => Node.GetValue<bool>();
        public JsonArray GetArray() => Node is Nodes.JsonArray a ? new JsonArray(a) : throw new InvalidOperationException("Not a JSON array");
        public JsonObject GetObject() => Node is Nodes.JsonObject o ? new JsonObject(o) : throw new InvalidOperationException("Not a JSON object");
        public override string ToString() => Stringify();
    }

    /// <summary>
    /// Derives from JsonValue here so that Wrap and Unwrap can treat it as one. In UWP, JsonObject
    /// is a separate sealed class that only implements IJsonValue.
    /// </summary>
    public class JsonObject : JsonValue
    {
        private Nodes.JsonObject Obj => (Nodes.JsonObject)Node;

        public JsonObject() : base(new Nodes.JsonObject()) { }
        internal JsonObject(Nodes.JsonObject node) : base(node) { }

        public IJsonValue this[string key] =>
            Obj.TryGetPropertyValue(key, out var node) ? Wrap(node) : throw new KeyNotFoundException(key);

        public IEnumerable<string> Keys => Obj.Select(p => p.Key).ToList();
        public bool ContainsKey(string key) => Obj.ContainsKey(key);
        public void Add(string key, IJsonValue value) => Obj.Add(key, Unwrap(value));
        public void SetNamedValue(string key, IJsonValue value) => Obj[key] = Unwrap(value);

        public JsonObject GetNamedObject(string key, JsonObject defaultValue) =>
            Obj[key] is Nodes.JsonObject o ? new JsonObject(o) : defaultValue;

        public string GetNamedString(string key, string defaultValue) =>
            Obj[key] is Nodes.JsonValue v && v.TryGetValue(out string s) ? s : defaultValue;

        public bool GetNamedBoolean(string key, bool defaultValue) =>
            Obj[key] is Nodes.JsonValue v && v.TryGetValue(out bool b) ? b : defaultValue;

        public double GetNamedNumber(string key, double defaultValue) =>
            Obj[key] is Nodes.JsonValue v && v.TryGetValue(out double d) ? d : defaultValue;
    }

    /// <summary>
    /// Also derives from JsonValue here, while in UWP JsonArray is a separate sealed class
    /// implementing IJsonValue.
    /// </summary>
    public class JsonArray : JsonValue, IEnumerable<IJsonValue>
    {
        private Nodes.JsonArray Arr => (Nodes.JsonArray)Node;

        public JsonArray() : base(new Nodes.JsonArray()) { }
        internal JsonArray(Nodes.JsonArray node) : base(node) { }

        public IJsonValue this[int index] => Wrap(Arr[index]);
        public int Count => Arr.Count;
        public void Add(IJsonValue value) => Arr.Add(Unwrap(value));
        public void RemoveAt(int index) => Arr.RemoveAt(index);
        public void Clear() => Arr.Clear();

        public IEnumerator<IJsonValue> GetEnumerator() => Arr.Select(Wrap).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
