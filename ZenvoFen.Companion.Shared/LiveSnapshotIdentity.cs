using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZenvoFen.Companion.Shared
{
    // Content identity of a reading taken from the open Navisworks model. The identity itself, the
    // reading's kind, completeness and count, and the review state of each clash are not content.
    public static class LiveSnapshotIdentity
    {
        public static bool IsLive(CoordinationPackage package)
        {
            return package != null && (package.SourceKind == "NavisworksLive" || package.SourceKind == "NavisworksLiveBatched");
        }

        public static void ValidateCaptureProfile(CoordinationPackage package)
        {
            if (package != null && !string.IsNullOrEmpty(package.CaptureProfile) && package.CaptureProfile != "ClashListV2")
                throw new InvalidDataException("This reading needs a newer Momentum Companion.");
        }

        public static string Compute(CoordinationPackage package)
        {
            var content = JsonCodec.Read<CoordinationPackage>(JsonCodec.Write(package));
            content.Id = content.SourceHash = content.SourceVersion = content.SourceKind = null;
            content.Complete = false; content.IssueCount = 0;
            content.Models = (content.Models ?? new List<SourceModel>()).OrderBy(m => m?.Id, StringComparer.Ordinal).ToList();
            content.Issues = (content.Issues ?? new List<CoordinationIssue>()).OrderBy(i => i?.SourceId, StringComparer.Ordinal).ToList();
            foreach (var issue in content.Issues.Where(i => i != null))
            {
                issue.Id = issue.PackageId = issue.Status = issue.Assignee = null;
                issue.Revision = 0; issue.Notes = null;
            }
            return Hash("Momentum live snapshot v1\n" + JsonCodec.Write(content));
        }

        public static void Finalize(CoordinationPackage package)
        {
            package.IssueCount = package.Issues.Count;
            package.Id = package.SourceHash = package.SourceVersion = Compute(package);
            foreach (var issue in package.Issues)
            {
                issue.PackageId = package.Id;
                issue.Id = IssueId(package.Id, issue.SourceId);
            }
        }

        // The id the Companion gives a clash of a reading (LocalStore does the same).
        public static string IssueId(string packageId, string sourceId)
        {
            return Hash(packageId + "|" + sourceId);
        }

        public static string Hash(string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
    }
}
