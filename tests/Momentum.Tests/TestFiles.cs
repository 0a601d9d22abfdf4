using System;
using System.IO;
using Momentum.Core;
using Xunit;

// MonitoringAck is one saved file for the whole process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Momentum.Tests
{
    /// <summary>A scratch folder per test, with the monitoring acknowledgement kept inside it.</summary>
    public abstract class TestFiles : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "momentum-tests", Guid.NewGuid().ToString("N"));

        protected TestFiles()
        {
            Directory.CreateDirectory(Dir);
            Logger.Init(Path.Combine(Dir, "logs"));
            MonitoringAck.FilePath = Path.Combine(Dir, "monitoring-ack.json");
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
