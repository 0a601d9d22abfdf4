using System;
using System.IO;
using ZenvoFen.Companion.Shared;

namespace Companion.Tests
{
    // Readings as the Navisworks plug-in sends them, and a fresh data folder.
    static class Readings
    {
        public static string Folder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "companion-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static CoordinationPackage Header(string file = @"C:\Projects\Tower\Coordination.nwd")
        {
            var p = new CoordinationPackage
            {
                SourceKind = "NavisworksLive", CaptureProfile = "ClashListV2", FileName = file, SourceGuid = "guid-1",
                SourceFileVersion = "v1", SourceGeometryRevision = "g1", SourceUnits = "Millimeters", HostYear = 2025,
                ProjectName = "Tower", ImportMode = "Automatic", ImportedUtc = DateTime.UtcNow.ToString("o")
            };
            p.Models.Add(new SourceModel { Id = "model:mep", DisplayName = "MEP.rvt" });
            p.Models.Add(new SourceModel { Id = "model:str", DisplayName = "Structure.rvt" });
            return p;
        }

        // Clashes first..last; every third one is in the test "Ducts vs Beams".
        public static CoordinationPackage Reading(int first, int last, string file = @"C:\Projects\Tower\Coordination.nwd")
        {
            var p = Header(file);
            p.Complete = true;
            for (int i = first; i <= last; i++)
            {
                var issue = new CoordinationIssue
                {
                    SourceId = "c" + i.ToString("D4"), Title = "Clash" + i, Kind = "Clash", OriginalStatus = "New",
                    TestName = i % 3 == 0 ? "Ducts vs Beams" : "Pipes vs Walls", NativeKey = "clash:" + i
                };
                issue.Participants.Add(new ElementReference { SourceModelId = "model:mep", DisplayName = "Duct " + i, RevitUniqueId = "u-" + i });
                issue.Participants.Add(new ElementReference { SourceModelId = "model:str", DisplayName = "Beam " + i, RevitElementId = (1000 + i).ToString() });
                p.Issues.Add(issue);
            }
            LiveSnapshotIdentity.Finalize(p);
            return p;
        }
    }
}
