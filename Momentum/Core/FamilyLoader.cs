using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Autodesk.Revit.DB;

namespace Momentum.Core
{
    /// <summary>
    /// Family library loading: downloads the family (.rfa) and its type catalog (.txt, saved
    /// beside it under the same name so Revit brings every type in), loads it into the model in
    /// its own transaction, and reports how many types the model now has of it.
    /// </summary>
    internal static class FamilyLoader
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        internal static bool Load(Document doc, string name, string url, string sidecarUrl,
            out int symbols, out string warning, out string error)
        {
            symbols = 0; warning = null; error = null;
            if (doc == null) { error = "Open a model first."; return false; }
            if (string.IsNullOrWhiteSpace(url)) { error = "The library didn't say where that family is."; return false; }
            string famName = string.Join("_", (string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath) : name.Trim())
                .Split(Path.GetInvalidFileNameChars()));
            string dir = Path.Combine(Path.GetTempPath(), "Momentum", "families", Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(dir);
                string rfa = Path.Combine(dir, famName + ".rfa");
                try { File.WriteAllBytes(rfa, Http.GetByteArrayAsync(url).GetAwaiter().GetResult()); }
                catch (Exception ex) { error = "Couldn't download " + famName + ": " + ex.Message; return false; }
                if (!string.IsNullOrWhiteSpace(sidecarUrl))
                {
                    try { File.WriteAllBytes(Path.Combine(dir, famName + ".txt"), Http.GetByteArrayAsync(sidecarUrl).GetAwaiter().GetResult()); }
                    catch (Exception ex) { warning = "The type catalog couldn't be downloaded (" + ex.Message + "); only the family's own types were loaded."; }
                }

                Family family;
                bool loaded;
                using (var t = new Transaction(doc, "Load family " + famName))
                {
                    t.Start();
                    loaded = doc.LoadFamily(rfa, out family);
                    t.Commit();
                }
                if (!loaded)
                {
                    family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                        .FirstOrDefault(f => string.Equals(f.Name, famName, StringComparison.OrdinalIgnoreCase));
                    if (family == null) { error = "Revit couldn't load " + famName + "."; return false; }
                    warning = famName + " was already in this model; its types are unchanged.";
                }
                symbols = family.GetFamilySymbolIds().Count;
                Logger.Info("FamilyLoader: " + famName + " → " + symbols + " type(s)");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("FamilyLoader failed for " + famName, ex);
                error = "Couldn't load " + famName + ": " + ex.Message;
                return false;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
