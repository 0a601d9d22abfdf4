using System;
using System.IO;
using Xunit;
using ZenvoFen.Pilot.Install;

namespace Pilot.Tests
{
    public class HostProbeTests
    {
        static int Run(out string error, params string[] args)
        {
            var old = Console.Error; var sw = new StringWriter();
            Console.SetError(sw);
            try { return HostProbe.Main(args); }
            finally { Console.SetError(old); error = sw.ToString().Trim(); }
        }

        [Fact]
        public void AssertClosedWithNoHostRunningReturnsZero()
        {
            string error;
            Assert.Equal(0, Run(out error, "--assert-closed"));
            Assert.Equal("", error);
        }

        [Theory]
        [InlineData("--plan")]
        [InlineData("--self-test")]
        public void PlanAndSelfTestEndInTheBetaDateCheckToday(string command)
        {
            string error, output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            int code = command == "--plan" ? Run(out error, command, output) : Run(out error, command);
            Assert.Equal(2, code);
            Assert.Equal("Beta pilot expired or system date incorrect.", error);
            Assert.False(File.Exists(output));
        }

        static readonly Candidate Revit = new Candidate { Id = "Revit2025", Path = @"D:\Custom Revit\Revit.exe", ExpectedMajor = 25 };

        [Fact]
        public void UnsupportedEditionsAreSkippedBeforeAnythingElse()
        {
            foreach (var edition in new[] { "Freedom", "Simulate" })
            {
                var d = HostProbe.Decide(new Candidate { Id = "Navis2025", Edition = edition, ExpectedMajor = 22 }, true, 22, true, true, true, false);
                Assert.Equal("Skipped", d.Status);
                Assert.Contains(edition + " is not supported", d.Reason);
            }
            Assert.True(HostProbe.Decide(new Candidate { Edition = "Manage", ExpectedMajor = 22 }, true, 22, true, true, false, false).Install);
        }

        [Fact]
        public void MissingOrMismatchedHostsAreSkipped()
        {
            Assert.Equal("Host is not installed.", HostProbe.Decide(Revit, false, 0, false, true, false, false).Reason);
            Assert.Equal("Host identity or API does not match the supported year.", HostProbe.Decide(Revit, true, 24, true, true, false, false).Reason);
            Assert.Equal("Host identity or API does not match the supported year.", HostProbe.Decide(Revit, true, 25, false, true, false, false).Reason);
            var runtime = HostProbe.Decide(Revit, true, 25, true, false, false, false);
            Assert.Equal("Skipped", runtime.Status);
            Assert.Equal("Installed host runtime is not supported by this payload.", runtime.Reason);
        }

        [Fact]
        public void RunningOrUnknownProcessesAreDeferredAndOtherwiseReady()
        {
            var running = HostProbe.Decide(Revit, true, 25, true, true, true, false);
            Assert.Equal("Deferred", running.Status);
            Assert.Equal("Close this host and run setup again to add its adapter.", running.Reason);
            var unknown = HostProbe.Decide(Revit, true, 25, true, true, false, true);
            Assert.Equal("Deferred", unknown.Status);
            Assert.Equal("Host process identity could not be confirmed; adapter deferred.", unknown.Reason);
            var ready = HostProbe.Decide(Revit, true, 25, true, true, false, false);
            Assert.True(ready.Install);
            Assert.Equal(Revit.Path, ready.Path);
        }
    }
}
