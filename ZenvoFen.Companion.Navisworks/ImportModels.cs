/*
 * Defines the shapes used to preview and count imported clash data. ImportNode builds a tree of
 * folders, clash tests, groups, clashes and viewpoints, each of which can render its own label.
 * PreviewData pairs a SourceStamp with a count and its root nodes. BatchReadSummary tallies
 * totals, batch counts and distinct source ids, compared ordinally.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace ZenvoFen.Companion.Navisworks
{
    internal sealed class ImportNode
    {
        public string Key;
        public string Name;
        public string Kind;
        public int Count;
        public List<ImportNode> Children = new List<ImportNode>();

        public override string ToString()
        {
            if (Kind == "Clash") return Name + " (clash)";
            if (Kind == "Viewpoint") return Name + " (viewpoint)";
            // Clashes and viewpoints show no count. Tests, groups and any other kind, which is
            // labelled a folder, append their formatted Count, as in "Level 2 (clash group, 14)".
            var label = Kind == "Test"
                ? "clash test"
                : Kind == "Group" ? "clash group" : "folder";
            return Name + " (" + label + ", "
                + BoardText.Number(Count) + ")";
        }
    }

    internal sealed class PreviewData
    {
        public SourceStamp Source;
        public int Count;
        public List<ImportNode> Nodes = new List<ImportNode>();
    }

    internal sealed class BatchReadSummary
    {
        public int Total;
        public int BatchCount;
        public readonly HashSet<string> SourceIds
            = new HashSet<string>(StringComparer.Ordinal);
    }
}
