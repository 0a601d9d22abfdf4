using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using ZenvoFen.Companion.Shared;

namespace Shared.Tests
{
    public class SharedTests
    {
        static CoordinationPackage Reading()
        {
            var package = new CoordinationPackage { SourceKind = "NavisworksLive", CaptureProfile = "ClashListV2", FileName = "Coordination.nwd",
                SourceGeometryRevision = "r7", ImportMode = "Automatic", Complete = true };
            package.Models.Add(new SourceModel { Id = "model:b", DisplayName = "MEP.rvt", Transform = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 10.5, -2, 0.1 } });
            package.Models.Add(new SourceModel { Id = "model:a", DisplayName = "Structure.rvt" });
            foreach (var id in new[] { "clash:2", "clash:1" })
            {
                var issue = new CoordinationIssue { SourceId = id, Title = "Duct \"A\" × Beam\nlevel 2", Kind = "Clash", Status = "Open", Revision = 1,
                    Location = new PointData { X = 1.25, Y = -3, Z = 1e-9, Units = "Feet" },
                    Camera = new CameraData { Projection = "Perspective", Position = new double[] { 1, 2, 3 }, Rotation = new double[] { 0, 0, 0.7071067811865476, 0.7071067811865476 } } };
                var element = new ElementReference { SourceModelId = "model:b", RevitUniqueId = "u-" + id, RevitElementId = "4711" };
                element.Properties.Add(new PropertyEvidence { Category = "Item", Property = "Name", Value = "Duct", AncestorDepth = 1 });
                issue.Participants.Add(element);
                package.Issues.Add(issue);
            }
            return package;
        }

        static string Sha(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void FinalizeSetsTheIdentityThatComputeReproduces()
        {
            var package = Reading();
            LiveSnapshotIdentity.Finalize(package);
            Assert.Matches("^[0-9a-f]{64}$", package.Id);
            Assert.Equal(package.Id, package.SourceHash);
            Assert.Equal(package.Id, package.SourceVersion);
            Assert.Equal(2, package.IssueCount);
            foreach (var issue in package.Issues)
            {
                Assert.Equal(package.Id, issue.PackageId);
                Assert.Equal(Sha(package.Id + "|" + issue.SourceId), issue.Id);
            }
            Assert.Equal(package.Id, LiveSnapshotIdentity.Compute(package));

            // What the Companion changes after a reading (review state, kind of reading, count) is not content.
            var stored = JsonCodec.Read<CoordinationPackage>(JsonCodec.Write(package));
            stored.SourceKind = "NavisworksLiveBatched"; stored.Complete = false; stored.IssueCount = 0;
            stored.Issues[0].Status = "Ready for review"; stored.Issues[0].Revision = 3; stored.Issues[0].Assignee = "Ana";
            stored.Issues[0].Notes.Add(new ReviewNote { Text = "moved" });
            stored.Issues.Reverse(); stored.Models.Reverse();
            Assert.Equal(package.Id, LiveSnapshotIdentity.Compute(stored));

            stored.Issues[0].Title = "Duct × Beam";
            Assert.NotEqual(package.Id, LiveSnapshotIdentity.Compute(stored));
        }

        [Fact]
        public void SendEndsInTheBetaDateCheckToday()
        {
            var error = Assert.Throws<InvalidOperationException>(() => WireClient.Send(new WireRequest { Operation = "show" }));
            Assert.Equal("Beta pilot expired or system date incorrect.", error.Message);
        }

        [Fact]
        public void FramesRoundTripAndABadLengthIsRefused()
        {
            var stream = new MemoryStream();
            WireClient.WriteFrame(stream, "{\"Operation\":\"poll\",\"Note\":\"Grüße\"}");
            WireClient.WriteFrame(stream, "{}");
            stream.Position = 0;
            Assert.Equal("{\"Operation\":\"poll\",\"Note\":\"Grüße\"}", WireClient.ReadFrame(stream));
            Assert.Equal("{}", WireClient.ReadFrame(stream));
            Assert.Throws<EndOfStreamException>(() => WireClient.ReadFrame(stream));

            foreach (int length in new[] { 1, 24 * 1024 * 1024 + 1, -5 })
                Assert.Throws<InvalidDataException>(() => WireClient.ReadFrame(new MemoryStream(BitConverter.GetBytes(length).Concat(new byte[8]).ToArray())));
            Assert.Throws<DecoderFallbackException>(() => WireClient.ReadFrame(new MemoryStream(BitConverter.GetBytes(2).Concat(new byte[] { 0xC3, 0x28 }).ToArray())));
        }
    }
}
