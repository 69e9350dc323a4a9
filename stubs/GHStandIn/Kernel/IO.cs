// Stand-in for GH_IO.Serialization (Grasshopper's archive): an in-memory archive of named values that round-trips.
using System;
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetBoolean(string itemName, bool itemValue);
        void SetInt32(string itemName, int itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetString(string itemName, string itemValue);
        void SetGuid(string itemName, Guid itemValue);
    }

    /// <summary>
    /// This reader has no GetGuid, so a guid set with SetGuid can be serialized but not read back
    /// through the interface, unlike Grasshopper's GH_IReader, which has one.
    /// </summary>
    public interface GH_IReader
    {
        bool ItemExists(string itemName);
        bool GetBoolean(string itemName);
        int GetInt32(string itemName);
        double GetDouble(string itemName);
        string GetString(string itemName);
        bool TryGetBoolean(string itemName, ref bool value);
    }

    /// <summary>One named chunk of the archive; writer and reader at once.</summary>
    public partial class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public GH_Chunk(string name) { Name = name; }
        public string Name { get; }

        public void SetBoolean(string itemName, bool itemValue) => _items[itemName] = itemValue;
        public void SetInt32(string itemName, int itemValue) => _items[itemName] = itemValue;
        public void SetDouble(string itemName, double itemValue) => _items[itemName] = itemValue;
        public void SetString(string itemName, string itemValue) => _items[itemName] = itemValue;
        public void SetGuid(string itemName, Guid itemValue) => _items[itemName] = itemValue;

        public bool ItemExists(string itemName) => _items.ContainsKey(itemName);
        private T Get<T>(string itemName)
        {
            if (!_items.TryGetValue(itemName, out object v)) throw new KeyNotFoundException($"Item '{itemName}' does not exist in chunk '{Name}'");
            return (T)v;
        }
        public bool GetBoolean(string itemName) => Get<bool>(itemName);
        public int GetInt32(string itemName) => Get<int>(itemName);
        public double GetDouble(string itemName) => Get<double>(itemName);
        public string GetString(string itemName) => Get<string>(itemName);
        private bool TryGet<T>(string itemName, ref T value)
        {
            if (!(_items.TryGetValue(itemName, out object v) && v is T t)) return false;
            value = t;
            return true;
        }
        public bool TryGetBoolean(string itemName, ref bool value) => TryGet(itemName, ref value);

        /// <summary>The chunk as text, one "type name value" line an item.</summary>
        public string Serialize()
        {
            // Grasshopper archives store chunks as XML or binary; this tab-separated text is the
            // stub's own format, read back only by Deserialize below.
            var sb = new System.Text.StringBuilder();
            foreach (var kv in _items)
            {
                string type = kv.Value is bool ? "bool" : kv.Value is int ? "int" : kv.Value is double ? "double" : kv.Value is Guid ? "guid" : "string";
                string value = kv.Value is double d ? d.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture);
                sb.Append(type).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(value)).Append('\n');
            }
            return sb.ToString();
        }

        public static GH_Chunk Deserialize(string text)
        {
            var chunk = new GH_Chunk("Object");
            foreach (var line in text.Split('\n'))
            {
                var parts = line.Split('\t');
                if (parts.Length != 3) continue;
                string name = Unescape(parts[1]), value = Unescape(parts[2]);
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                switch (parts[0])
                {
                    case "bool": chunk.SetBoolean(name, bool.Parse(value)); break;
                    case "int": chunk.SetInt32(name, int.Parse(value, inv)); break;
                    case "double": chunk.SetDouble(name, double.Parse(value, inv)); break;
                    case "guid": chunk.SetGuid(name, Guid.Parse(value)); break;
                    default: chunk.SetString(name, value); break;
                }
            }
            return chunk;
        }

        private static string Escape(string s) => (s ?? string.Empty).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        private static string Unescape(string s)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }
}
