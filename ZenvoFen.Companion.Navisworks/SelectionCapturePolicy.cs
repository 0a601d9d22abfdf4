/*
 * Checks a captured Navisworks selection, reduces it to its outermost branches, and hashes saved
 * files. Normalize throws InvalidDataException on null input, more than 256 branches, a malformed
 * path or GUID, or two branches that disagree about the same native path. It then keeps one branch
 * per native path and drops any branch nested under another. HashSavedFile reads a file in 1 MiB
 * chunks through SHA-256 and returns the digest as lowercase hex. HasSavedVersion accepts only a
 * parseable, non-empty GUID string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    internal static class SelectionCapturePolicy
    {
        public const int MaxBranches = 256;
        public const int MaxDepth = 64;

        public static bool HasSavedVersion(string version)
        {
            Guid parsed;
            return Guid.TryParse(version, out parsed) && parsed != Guid.Empty;
        }

        public static List<NavisSelectionBranch> Normalize(IEnumerable<NavisSelectionBranch> input)
        {
            if (input == null) throw new InvalidDataException("Select the branches to prepare in the Navisworks Selection Tree.");
            var byPath = new Dictionary<string, NavisSelectionBranch>(StringComparer.Ordinal);
            int count = 0;
            foreach (var branch in input)
            {
                if (++count > MaxBranches) throw new InvalidDataException("Choose up to 256 branches in the Navisworks Selection Tree, or select their parent branches.");
                // The model path must be a prefix of the native path, and both GUIDs must parse; a
                // null branch also fails here.
                if (branch == null || !ValidPath(branch.NativePath) || !ValidPath(branch.ModelPath) || !Contains(branch.ModelPath, branch.NativePath) || !Guid.TryParse(branch.InstanceGuid, out _) || !Guid.TryParse(branch.ModelGuid, out _))
                    throw new InvalidDataException("A selected branch could not be identified exactly. Select it again in Navisworks.");
                // Native paths joined with dots serve as the duplicate key, compared ordinally;
                // for example, [0,3,1] becomes "0.3.1".
                var key = string.Join(".", branch.NativePath);
                NavisSelectionBranch existing;
                if (byPath.TryGetValue(key, out existing))
                {
                    // A repeated native path is accepted only if the GUIDs match
                    // case-insensitively and the model path is identical; the first copy is kept.
                    if (!string.Equals(existing.InstanceGuid, branch.InstanceGuid, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(existing.ModelGuid, branch.ModelGuid, StringComparison.OrdinalIgnoreCase) ||
                        !existing.ModelPath.SequenceEqual(branch.ModelPath))
                        throw new InvalidDataException("Two selected branches report different identities for the same place in the model. Select them again.");
                }
                else byPath.Add(key, branch);
            }
            var outermost = new List<NavisSelectionBranch>();
            // Shorter paths come first, so ancestors are kept before their descendants are tested;
            // [2,1] is kept, [2,1,5] dropped, while sibling [2,4] stays.
            foreach (var branch in byPath.Values.OrderBy(b => b.NativePath.Length).ThenBy(b => string.Join(".", b.NativePath), StringComparer.Ordinal))
                if (!outermost.Any(parent => Contains(parent.NativePath, branch.NativePath))) outermost.Add(branch);
            return outermost;
        }

        private static bool ValidPath(int[] path) { return path != null && path.Length > 0 && path.Length <= MaxDepth && path.All(index => index >= 0); }
        /// <summary>
        /// Equal paths count as contained, so a path is also its own parent.
        /// </summary>
        private static bool Contains(int[] parent, int[] child) { return parent.Length <= child.Length && parent.SequenceEqual(child.Take(parent.Length)); }

        public static string HashSavedFile(String path, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan))
            using (var hash = SHA256.Create())
            {
                var buffer = new byte[1048576]; int read;
                // Cancellation is checked after every read, so a cancelled hash stops within one 1
                // MiB block.
                while ((read = stream.Read(buffer, 0, buffer.Length)) != 0) { cancellation.ThrowIfCancellationRequested(); hash.TransformBlock(buffer, 0, read, buffer, 0); }
                // The 32-byte digest becomes 64 lowercase hex characters once the separator dashes
                // are removed.
                cancellation.ThrowIfCancellationRequested(); hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0); return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
