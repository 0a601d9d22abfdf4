/*
 * Records which open Navisworks document, saved file version and live generation a clash read came
 * from. VerifyDocument checks that this source is still current before the results are used. The
 * check runs in two stages. It first rejects a disposed, cleared, no-longer-active or renamed
 * document. It then compares the saved version guid and the live generation, recording any
 * mismatch before throwing. Verify simply forwards to VerifyDocument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;

namespace ZenvoFen.Companion.Navisworks
{
    internal sealed class SourceStamp
    {
        public Document Document;
        public string Path;
        public string Version;
        public string SavedVersion;
        public long Generation;
        public string GeometryRevision;
        public string SourceGuid;
        public string Units;
        public string Hash;
        public HashSet<string> IssueIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// True only when Hash is non-empty and equals Version exactly. For example, Version "a1"
        /// with Hash "a1" gives true, and a null Hash gives false.
        /// </summary>
        public bool IsFinalized => !string.IsNullOrEmpty(Hash)
            && string.Equals(Version, Hash, StringComparison.Ordinal);

        public void VerifyDocument()
        {
            // The thread check comes first, so no document property is read before it passes.
            HostThread.Verify();
            // The path is compared ignoring case, so "C:\M.nwd" and "c:\m.nwd" count as the same
            // file.
            if (Document == null || Document.IsDisposed || Document.IsClear
                || !ReferenceEquals(Document, Autodesk.Navisworks.Api
                    .Application.ActiveDocument)
                || !string.Equals(Path, Document.FileName,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "A different file is open now.");
            // The guid is formatted with hyphens and compared ignoring case, so SavedVersion must
            // be stored in that same "D" form or this will always report a change.
            var savedChanged = !string.Equals(SavedVersion,
                Document.DocumentInfo.Value.FileVersionGuid
                    .ToString("D"), StringComparison.OrdinalIgnoreCase);
            if (!LiveDocumentState.Matches(Document, Generation)
                || savedChanged)
            {
                // The mismatch is recorded, along with whether the saved file changed, before
                // throwing, so the cause is kept even though the read is abandoned.
                LiveDocumentState.RecordMismatch(Generation,
                    savedChanged);
                throw new InvalidOperationException("The open model changed while Momentum was reading it. Momentum will read the latest clashes automatically.");
            }
        }

        public void Verify() => VerifyDocument();
    }
}
