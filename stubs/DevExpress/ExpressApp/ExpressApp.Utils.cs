// Stand-in for DevExpress XAF utilities (DevExpress.ExpressApp.Utils): only the members Elledex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DevExpress.ExpressApp.Utils
{
    /// <summary>Ordered dictionary that enumerates its values (as the frame's controller list does).</summary>
    public partial class LightDictionary<TKey, TValue> : IEnumerable<TValue>
    {
        private readonly List<TKey> keys = new List<TKey>();
        private readonly Dictionary<TKey, TValue> values = new Dictionary<TKey, TValue>();

        public int Count => keys.Count;
        public TValue this[TKey key]
        {
            get => values[key];
            set { if (!values.ContainsKey(key)) keys.Add(key); values[key] = value; }
        }
        public IEnumerable<TValue> Values => keys.Select(k => values[k]).ToList();
        public IEnumerable<TKey> Keys => keys.ToList();
        public void Add(TKey key, TValue value) { if (values.ContainsKey(key)) throw new ArgumentException("Duplicate key: " + key); keys.Add(key); values[key] = value; }
        public bool Remove(TKey key) { keys.Remove(key); return values.Remove(key); }
        public bool ContainsKey(TKey key) => values.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => values.TryGetValue(key, out value);
        public TValue GetValue(TKey key) => values.TryGetValue(key, out var v) ? v : default;
        public TKey[] GetKeys() => keys.ToArray();
        public TValue[] GetValues() => Values.ToArray();
        public TKey FindKeyByValue(TValue value)
        {
            foreach (var k in keys) if (EqualityComparer<TValue>.Default.Equals(values[k], value)) return k;
            return default;
        }
        public void Clear() { keys.Clear(); values.Clear(); }
        public IEnumerator<TValue> GetEnumerator() => Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Argument checks.</summary>
    public static partial class Guard
    {
        public static void ArgumentNotNull(object value, string name) { if (value == null) throw new ArgumentNullException(name); }
        public static void ArgumentNotNullOrEmpty(string value, string name) { if (string.IsNullOrEmpty(value)) throw new ArgumentException("Value is null or empty.", name); }
        public static void CheckObjectFromObjectSpace(IObjectSpace objectSpace, object obj) { }
    }
}
