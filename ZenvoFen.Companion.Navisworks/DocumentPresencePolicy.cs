/*
 * Maps whether a document is open, its path and its verification results onto the HostContext
 * fields the companion shows. Every call first resets the key, revision and fingerprint state,
 * then fills in the path, title and kind. Checks run in a fixed order: no document, a source
 * error, then a non-NWD kind. The first one that matches sets the eligibility and message and
 * returns. Only a Ready NWD with both a verified hash and a verified revision gets a key, a
 * revision and the Verified state.
 */
using System;
using System.IO;
using ZenvoFen.Companion.Shared;

namespace ZenvoFen.Companion.Navisworks
{
    internal static class DocumentPresencePolicy
    {
        public static void Apply(HostContext context, bool hasDocument, string path, bool modified, string verifiedHash, string verifiedRevision, string sourceError)
        {
            context.HasOpenDocument = hasDocument;
            // Key and revision are cleared on every call so a previous document's identity never
            // carries over; they are set again only at the end.
            context.DocumentKey = null;
            context.Revision = null;
            context.FingerprintState = "NotRequested";
            context.DocumentPath = hasDocument ? path : null;
            context.DocumentTitle = hasDocument ? (string.IsNullOrWhiteSpace(path) ? "Untitled model" : Path.GetFileName(path)) : null;
            // Kind is the extension without its dot, upper-cased, so "model.nwd" gives "NWD". A
            // blank path gives "Untitled", and a path with no extension gives an empty kind; both
            // later fail the NWD check.
            context.DocumentKind = !hasDocument ? null : (string.IsNullOrWhiteSpace(path) ? "Untitled" : Path.GetExtension(path).TrimStart('.').ToUpperInvariant());
            if (!hasDocument)
            {
                context.ImportEligibility = "NoDocument"; context.ImportEligibilityMessage = "Open the coordinator's NWD to begin."; return;
            }
            // A source error outranks the kind check, so even an NWD is reported as SourceChanged,
            // with the error text as the message.
            if (!string.IsNullOrEmpty(sourceError))
            {
                context.FingerprintState = "Invalidated"; context.ImportEligibility = "SourceChanged"; context.ImportEligibilityMessage = sourceError; return;
            }
            if (context.DocumentKind != "NWD")
            {
                context.ImportEligibility = "ReceivedNwdRequired"; context.ImportEligibilityMessage = BoardText.NotAnNwd(context.DocumentKind); return;
            }
            context.ImportEligibility = "Ready";
            context.ImportEligibilityMessage = "Momentum reads the current clashes from the open NWD. Saving is not required.";
            if (!string.IsNullOrEmpty(verifiedHash) && !string.IsNullOrEmpty(verifiedRevision))
            {
                context.DocumentKey = verifiedHash; context.Revision = verifiedRevision; context.FingerprintState = "Verified";
            }
        }
    }
}
