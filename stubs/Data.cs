/*
 * Stand-in for the game API (not the game itself): tree attributes, JSON attributes, language
 * lookups and the little math that the mod calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute
    {
        object this[string key] { get; set; }
        bool GetBool(string key, bool defaultValue = false);
        long GetLong(string key, long defaultValue = 0);
        float GetFloat(string key, float defaultValue = 0);
        double GetDecimal(string key, double defaultValue = 0);
        string GetString(string key, string defaultValue = null);
        void SetBool(string key, bool value);
        void SetLong(string key, long value);
        void SetFloat(string key, float value);
        void SetString(string key, string value);
        void RemoveAttribute(string key);
        ITreeAttribute Clone();
    }

    // Typed values by name; item stacks and nested trees are copied deeply by Clone.
    public class TreeAttribute : ITreeAttribute
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string key]
        {
            get => values.GetValueOrDefault(key);
            set { if (value == null) values.Remove(key); else values[key] = value; }
        }

        private T Get<T>(string key, T defaultValue)
            => values.TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T)) : defaultValue;

        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public long GetLong(string key, long defaultValue = 0) => Get(key, defaultValue);
        public float GetFloat(string key, float defaultValue = 0) => Get(key, defaultValue);
        public double GetDecimal(string key, double defaultValue = 0) => Get(key, defaultValue);
        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => values[key] = value;
        public void SetLong(string key, long value) => values[key] = value;
        public void SetFloat(string key, float value) => values[key] = value;
        public void SetString(string key, string value) => this[key] = value;
        public void RemoveAttribute(string key) => values.Remove(key);

        public ITreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var (key, v) in values)
                copy.values[key] = v switch
                {
                    ITreeAttribute tree => tree.Clone(),
                    Common.ItemStack stack => stack.Clone(),
                    Common.ItemStack[] stacks => stacks.Select(s => s?.Clone()).ToArray(),
                    _ => v
                };
            return copy;
        }

        // same keys and values, leaving out the ignored keys
        public bool Same(TreeAttribute other, string[] ignored)
            => values.Keys.Union(other.values.Keys).Except(ignored ?? new string[0]).All(k =>
                values.TryGetValue(k, out var a) && other.values.TryGetValue(k, out var b)
                && (a is TreeAttribute ta && b is TreeAttribute tb ? ta.Same(tb, null) : Equals(a, b)));
    }

    // A read view over JSON; the indexer never gives null, missing values give the default.
    public class JsonObject
    {
        private readonly JToken Token;
        public JsonObject(JToken token) { Token = token; }

        public JsonObject this[string key] => new JsonObject((Token as JObject)?[key]);

        private T As<T>(T defaultValue) => Token is JValue { Value: not null } v ? v.ToObject<T>() : defaultValue;
        public bool AsBool(bool defaultValue = false) => As(defaultValue);
        public int AsInt(int defaultValue = 0) => As(defaultValue);
        public float AsFloat(float defaultValue = 0) => As(defaultValue);
    }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        /// <summary>
        /// Holds only temperature in this stub, whereas the game's list leaves further attributes
        /// out when stacks are compared.
        /// </summary>
        public static readonly string[] IgnoredStackAttributes = { "temperature" };
    }

    // Translations loaded by the host, keyed "domain:key"; a key without a domain is in "game".
    public static class Lang
    {
        public static readonly Dictionary<string, string> Entries = new Dictionary<string, string>();

        private static string Full(string key) => key.Contains(':') ? key : "game:" + key;

        public static string Get(string key, params object[] args)
            => Entries.TryGetValue(Full(key), out var text) ? string.Format(text, args) : key;

        // also takes entries whose key ends in a * wildcard
        public static string GetMatching(string key, params object[] args)
        {
            string full = Full(key);
            var text = Entries.GetValueOrDefault(full)
                ?? Entries.FirstOrDefault(e => e.Key.EndsWith('*') && full.StartsWith(e.Key.TrimEnd('*'))).Value;
            return text == null ? key : string.Format(text, args);
        }
    }
}

namespace Vintagestory.API.MathTools
{
    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public class BlockPos { }

    public static class GameMath
    {
        public const float DEG2RAD = (float)Math.PI / 180f;
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }
}
