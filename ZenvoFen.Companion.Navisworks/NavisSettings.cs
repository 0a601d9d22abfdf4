/*
 * Reads and writes three on/off preferences as a small JSON file in the user's local application
 * data folder, each defaulting to true. Parsing and loading fall back to defaults on any problem,
 * and saving writes a temporary file before putting it in place, returning false on failure
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenvoFen.Companion.Navisworks
{
    // Local Navisworks preferences, kept as a small JSON file.
    internal sealed class NavisSettings
    {
        public bool AutoRead = true, StartCompanion = true, RevitFollows = true;
        public static string DefaultPath
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZenvoFen", "CompanionBeta", "navisworks-settings.json");
            }
        }
        public static NavisSettings Parse(string json)
        {
            var settings = new NavisSettings();
            // Blank input or text over 64 K characters yields the defaults without parsing.
            if (string.IsNullOrWhiteSpace(json) || json.Length > 64 * 1024) return settings;
            try
            {
                // A JSON value that is not an object fails the cast and yields the defaults.
                var values = new System.Web.Script.Serialization.JavaScriptSerializer
                { MaxJsonLength = 64 * 1024, RecursionLimit = 8 }.DeserializeObject(json)
                    as Dictionary<string, object>;
                if (values == null) return settings;
                settings.AutoRead = Read(values, "autoRead", true);
                settings.StartCompanion = Read(values, "startCompanion", true);
                settings.RevitFollows = Read(values, "revitFollows", true);
            }
            catch { return new NavisSettings(); }
            return settings;
        }
        /// <summary>
        /// Only a real JSON boolean is used; a string such as "true" or a number falls back to the
        /// default.
        /// </summary>
        static bool Read(Dictionary<string, object> values, string name, bool fallback)
        { object value; return values.TryGetValue(name, out value) && value is bool ? (bool)value : fallback; }
        /// <summary>
        /// The output is built from fixed literals, so no escaping is needed.
        /// </summary>
        public string Write()
        {
            return "{\r\n  \"autoRead\": " + (AutoRead ? "true" : "false")
                + ",\r\n  \"startCompanion\": " + (StartCompanion ? "true" : "false")
                + ",\r\n  \"revitFollows\": " + (RevitFollows ? "true" : "false") + "\r\n}\r\n";
        }
        public static NavisSettings Load(string path)
        {
            try { return File.Exists(path) ? Parse(File.ReadAllText(path, Encoding.UTF8)) : new NavisSettings(); }
            catch { return new NavisSettings(); }
        }
        public bool Save(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A GUID in the temporary name keeps concurrent saves from sharing a file.
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporary, Write(), new UTF8Encoding(false));
                try
                {
                    // An existing file is replaced without a backup; otherwise the temporary file
                    // is moved into place.
                    if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                }
                finally
                {
                    // After a successful replace or move the temporary file no longer exists, so
                    // this only removes one left behind by a failure.
                    try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                }
                return true;
            }
            catch { return false; }
        }
    }
}
