// Stand-in for Unity's PlayerPrefs (kept in memory for the process; Save writes nothing) and the
// FindObjectsSortMode enum of Object.FindObjectsByType.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0 }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, float> s_floats = new();

        public static void SetFloat(string key, float value) => s_floats[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => s_floats.TryGetValue(key, out float value) ? value : defaultValue;
        public static bool HasKey(string key) => s_floats.ContainsKey(key);
        public static void Save() { }
        /// <summary>Not called by the plug-in: lets a test start from empty prefs.</summary>
        public static void DeleteAll() => s_floats.Clear();
    }
}

namespace UnityEngine.UI
{
    // The plug-in imports the namespace and names none of its types; this one gives it a member.
    public class Image : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    // As above: imported, no type named.
    public static class SceneManager { }
}
