// Stand-in for GH_IO.Serialization (Grasshopper's archive): an in-memory archive of named values that round-trips.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GH_IO.Serialization
{
    public interface GH_ISerializable
    {
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface GH_IWriter
    {
        void SetBoolean(string itemName, bool itemValue);
        void SetInt32(string itemName, int itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetString(string itemName, string itemValue);
        void SetGuid(string itemName, Guid itemValue);
        void SetDrawingColor(string itemName, Color itemValue);
        GH_IWriter CreateChunk(string name);
    }

    public interface GH_IReader
    {
        bool ItemExists(string itemName);
        bool GetBoolean(string itemName);
        int GetInt32(string itemName);
        double GetDouble(string itemName);
        string GetString(string itemName);
        Guid GetGuid(string itemName);
        Color GetDrawingColor(string itemName);
        bool TryGetBoolean(string itemName, ref bool value);
        bool TryGetInt32(string itemName, ref int value);
        bool TryGetDouble(string itemName, ref double value);
        bool TryGetString(string itemName, ref string value);
        GH_IReader FindChunk(string name);
    }

    /// <summary>One named chunk of the archive; writer and reader at once.</summary>
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>();
        private readonly Dictionary<string, GH_Chunk> _chunks = new Dictionary<string, GH_Chunk>();

        public GH_Chunk(string name) { Name = name; }
        public string Name { get; }
        public IEnumerable<string> ItemNames => _items.Keys;

        public void SetBoolean(string itemName, bool itemValue) => _items[itemName] = itemValue;
        public void SetInt32(string itemName, int itemValue) => _items[itemName] = itemValue;
        public void SetDouble(string itemName, double itemValue) => _items[itemName] = itemValue;
        public void SetString(string itemName, string itemValue) => _items[itemName] = itemValue;
        public void SetGuid(string itemName, Guid itemValue) => _items[itemName] = itemValue;
        public void SetDrawingColor(string itemName, Color itemValue) => _items[itemName] = itemValue;
        public GH_IWriter CreateChunk(string name) => _chunks[name] = new GH_Chunk(name);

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
        public Guid GetGuid(string itemName) => Get<Guid>(itemName);
        public Color GetDrawingColor(string itemName) => Get<Color>(itemName);
        private bool TryGet<T>(string itemName, ref T value)
        {
            if (!(_items.TryGetValue(itemName, out object v) && v is T t)) return false;
            value = t;
            return true;
        }
        public bool TryGetBoolean(string itemName, ref bool value) => TryGet(itemName, ref value);
        public bool TryGetInt32(string itemName, ref int value) => TryGet(itemName, ref value);
        public bool TryGetDouble(string itemName, ref double value) => TryGet(itemName, ref value);
        public bool TryGetString(string itemName, ref string value) => TryGet(itemName, ref value);
        public GH_IReader FindChunk(string name) => _chunks.TryGetValue(name, out var c) ? c : null;
    }
}
