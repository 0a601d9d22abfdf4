/*
 * Declares the three project window mode values: Schedule, Checklist and Link.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Momentum.Core;

namespace Momentum.UI
{
    public enum ProjectWindowMode
    {
        Schedule,
        Checklist,
        Link
    }
}
