using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Momentum.UI
{
    /// <summary>
    /// The one WebView2 environment the sheets pane uses (its user-data folder under
    /// %APPDATA%\Momentum, so Revit's install folder is never written), and the pane's log,
    /// %APPDATA%\Momentum\logs\webview-host.log.
    /// </summary>
    internal static class WebViewEnv
    {
        private static readonly object _gate = new object();
        private static Task<CoreWebView2Environment> _env;
        private static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Momentum");

        internal static Task<CoreWebView2Environment> GetAsync()
        {
            lock (_gate)
            {
                if (_env == null || _env.IsFaulted || _env.IsCanceled)
                    _env = CoreWebView2Environment.CreateAsync(null, Path.Combine(DataDir, "webview2"));
                return _env;
            }
        }

        internal static void Log(string message)
        {
            try
            {
                string dir = Path.Combine(DataDir, "logs");
                Directory.CreateDirectory(dir);
                lock (_gate)
                    File.AppendAllText(Path.Combine(dir, "webview-host.log"), DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
