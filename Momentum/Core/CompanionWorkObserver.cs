using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using ZenvoFen.Companion.Shared;

namespace Momentum.Core
{
    /// <summary>
    /// Asks Momentum Companion, once a second, whether supported work (a connected Navisworks
    /// model) is in the foreground, and keeps its latest answer until that answer expires.
    /// Only asks after the modeler acknowledged the monitoring notice. The request names the
    /// present Revit document generation and foreground epoch; the Companion answers with its
    /// evidence fields as a flat JSON object in the response message.
    /// </summary>
    internal sealed class CompanionWorkObserver : IDisposable
    {
        private readonly Func<bool> _acknowledged;
        private readonly Func<long> _foregroundEpoch;
        private readonly Timer _timer;
        private readonly object _gate = new object();
        private ForegroundWorkEvidence _latest;
        private string _document, _problem;
        private int _asking;

        internal CompanionWorkObserver(Func<bool> acknowledged, Func<long> foregroundEpoch)
        {
            _acknowledged = acknowledged ?? (() => false);
            _foregroundEpoch = foregroundEpoch ?? (() => -1);
            _timer = new Timer(_ => Ask(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        /// <summary>The Companion's evidence while it is valid, else null.</summary>
        internal ForegroundWorkEvidence Current
        {
            get { lock (_gate) return _latest != null && _latest.ExpiresUtc > DateTime.UtcNow ? _latest : null; }
        }

        internal void SetDocument(string workDocumentGeneration)
        {
            lock (_gate) { _document = workDocumentGeneration; _latest = null; }
        }

        internal void Ask()
        {
            if (Interlocked.Exchange(ref _asking, 1) != 0) return;
            try
            {
                if (!_acknowledged()) { lock (_gate) _latest = null; return; }
                string document;
                lock (_gate) document = _document;
                var response = WireClient.Send(new WireRequest { Operation = "work-evidence", Note = document, SourceGeneration = _foregroundEpoch() }, 1000);
                var evidence = response != null && response.Success ? Read(JsonMini.ParseFlatObject(response.Message)) : null;
                lock (_gate) if (document == _document) _latest = evidence;   // not for a document set meanwhile
            }
            catch (Exception ex)
            {
                lock (_gate) _latest = null;
                if (ex.Message != _problem) Logger.Warn("Companion work evidence is unavailable: " + ex.Message);
                _problem = ex.Message;
            }
            finally { Interlocked.Exchange(ref _asking, 0); }
        }

        private static ForegroundWorkEvidence Read(Dictionary<string, string> map)
        {
            if (map == null) return null;
            return new ForegroundWorkEvidence
            {
                IsEligible = string.Equals(map.TryGet("isEligible"), "true", StringComparison.OrdinalIgnoreCase),
                ObservedUtc = Utc(map.TryGet("observedUtc")),
                EligibleFromUtc = Utc(map.TryGet("eligibleFromUtc")),
                ExpiresUtc = Utc(map.TryGet("expiresUtc")),
                ContinuityKey = map.TryGet("continuityKey")
            };
        }

        private static DateTime Utc(string text)
            => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
                ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : DateTime.MinValue;

        public void Dispose() => _timer.Dispose();
    }
}
