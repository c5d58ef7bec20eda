// Stand-in for SimpleJSON (the JSON reader library): JSON.Parse and the node members the game reads
// with (key and index lookups, AsArray, Count, AsInt and the implicit conversions to string, float
// and int). Parsing is handed on to System.Text.Json; a key or index that isn't there gives an
// empty node (null as a string, 0 as a number, an array of no items).
using System.Globalization;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text) => new JSONNode(JsonDocument.Parse(text).RootElement.Clone());
    }

    public class JSONNode
    {
        readonly JsonElement m_element;
        internal JSONNode(JsonElement element) { m_element = element; }

        public JSONNode this[string key] =>
            m_element.ValueKind == JsonValueKind.Object && m_element.TryGetProperty(key, out var value) ? new JSONNode(value) : new JSONNode(default);

        public JSONNode this[int index] =>
            m_element.ValueKind == JsonValueKind.Array && index >= 0 && index < m_element.GetArrayLength() ? new JSONNode(m_element[index]) : new JSONNode(default);

        public JSONArray AsArray => new JSONArray(m_element.ValueKind == JsonValueKind.Array ? m_element : default);

        public int Count => m_element.ValueKind == JsonValueKind.Array ? m_element.GetArrayLength() : 0;

        public int AsInt => (int)AsDouble;

        double AsDouble
        {
            get
            {
                double value;
                if (m_element.ValueKind == JsonValueKind.Number)
                    return m_element.GetDouble();
                return m_element.ValueKind == JsonValueKind.String && double.TryParse(m_element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.0;
            }
        }

        public static implicit operator string(JSONNode node) =>
            node == null || node.m_element.ValueKind == JsonValueKind.Undefined || node.m_element.ValueKind == JsonValueKind.Null ? null
            : node.m_element.ValueKind == JsonValueKind.String ? node.m_element.GetString() : node.m_element.GetRawText();

        public static implicit operator float(JSONNode node) => node == null ? 0f : (float)node.AsDouble;

        public static implicit operator int(JSONNode node) => node == null ? 0 : node.AsInt;
    }

    public class JSONArray : JSONNode
    {
        internal JSONArray(JsonElement element) : base(element) { }
    }
}
