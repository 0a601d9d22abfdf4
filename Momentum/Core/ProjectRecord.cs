/*
 * Loads project records from every .json file in a directory, where each file holds one flat JSON
 * object. LoadAll reads each file's text and passes it to Parse, which builds a record from the
 * id, name, description and color keys, supplying a default for each. Any exception while reading
 * or parsing a file is logged and that file is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Momentum.Core
{
    /// <summary>
    /// Local project record, read from a flat JSON file: id, name, description and color.
    /// </summary>
    public sealed class ProjectRecord
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Color { get; set; } = "#0EA5E9";

        public static ProjectRecord? Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            var dict = JsonMini.ParseFlatObject(json);
            // A null or empty object yields null rather than a record made only of defaults.
            if (dict == null || dict.Count == 0) return null;
            return new ProjectRecord
            {
                Id          = DictExt.TryGet(dict, "id", ""),
                Name        = DictExt.TryGet(dict, "name", ""),
                Description = DictExt.TryGet(dict, "description", ""),
                Color       = DictExt.TryGet(dict, "color", "#0EA5E9"),
            };
        }

        public static List<ProjectRecord> LoadAll(string projectsDir)
        {
            var list = new List<ProjectRecord>();
            if (string.IsNullOrWhiteSpace(projectsDir) || !Directory.Exists(projectsDir)) return list;
            foreach (var path in Directory.EnumerateFiles(projectsDir, "*.json"))
            {
                try
                {
                    var r = Parse(File.ReadAllText(path));
                    // Records with an empty id are left out of the returned list.
                    if (r != null && !string.IsNullOrEmpty(r.Id)) list.Add(r);
                }
                catch (Exception ex)
                {
                    Logger.Warn("ProjectRecord: parse failed " + Path.GetFileName(path), ex);
                }
            }
            return list;
        }
    }
}
