using System.Collections.Generic;

namespace Momentum.Core
{
    public static class DictExt
    {
        /// <summary>The value under <paramref name="key"/>, or <paramref name="fallback"/> when it is missing or null.</summary>
        public static string TryGet(this Dictionary<string, string> d, string key, string fallback = null)
        {
            return d != null && key != null && d.TryGetValue(key, out var value) && value != null ? value : fallback;
        }
    }
}
