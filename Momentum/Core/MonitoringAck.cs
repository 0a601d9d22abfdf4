using System;
using System.Collections.Generic;
using System.IO;

namespace Momentum.Core
{
    /// <summary>
    /// The modeler's acknowledged monitoring notice and chosen tier, saved under
    /// %APPDATA%\Momentum. Session boundaries and idle, presence and gap events are
    /// captured in every tier; Project level drops view and element detail; Hours only
    /// keeps just those always-captured kinds.
    /// </summary>
    internal static class MonitoringAck
    {
        internal static string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Momentum", "monitoring-ack.json");

        private static readonly object _gate = new object();

        internal static bool IsAcknowledged()
        {
            var saved = Read();
            return saved != null && saved.TryGetValue("acknowledged", out var value) && value is bool b && b;
        }

        /// <summary>The chosen tier; Full until a tier has been chosen.</summary>
        internal static MonitoringTier CurrentTier()
        {
            var saved = Read();
            return saved != null && Enum.TryParse(CaptureProtocol.Text(saved, "tier"), out MonitoringTier tier) &&
                   Enum.IsDefined(typeof(MonitoringTier), tier)
                ? tier : MonitoringTier.Full;
        }

        /// <summary>True when the chosen tier shares at least the detail the company floor requires.</summary>
        internal static bool IsTierCompliant(int floor) => (int)CurrentTier() <= floor;

        internal static bool ShouldCapture(ActivityKind kind)
        {
            switch (kind)
            {
                case ActivityKind.SessionStart:
                case ActivityKind.SessionEnd:
                case ActivityKind.IdleSpanStart:
                case ActivityKind.IdleSpanEnd:
                case ActivityKind.Present:
                case ActivityKind.CaptureGap:
                    return true;
                case ActivityKind.ViewActivated:
                case ActivityKind.DocumentChanged:
                case ActivityKind.WarningResolved:
                    return CurrentTier() == MonitoringTier.Full;
                default:
                    return CurrentTier() <= MonitoringTier.ProjectLevel;
            }
        }

        /// <summary>Saves the modeler's acknowledgement of the notice with the chosen tier.</summary>
        internal static void Acknowledge(MonitoringTier tier)
        {
            lock (_gate)
                AtomicSessionFile.Write(FilePath, JsonMini.Serialize(new Dictionary<string, object>
                {
                    ["acknowledged"] = true,
                    ["tier"] = tier,
                    ["acknowledgedUtc"] = DateTime.UtcNow
                }));
        }

        private static Dictionary<string, object> Read()
        {
            lock (_gate)
            {
                try
                {
                    return File.Exists(FilePath) ? JsonMini.Parse(File.ReadAllText(FilePath)) as Dictionary<string, object> : null;
                }
                catch (Exception ex)
                {
                    Logger.Warn("Monitoring acknowledgement could not be read", ex);
                    return null;
                }
            }
        }
    }
}
