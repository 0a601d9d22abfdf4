using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Momentum.UI
{
    /// <summary>
    /// Code-drawn ribbon icons: a small glyph per name on a 16-unit grid, stroked in the given
    /// colour and rendered to a bitmap of the requested size (16 or 32 px).
    /// </summary>
    internal static class MomentumIcons
    {
        private static readonly Dictionary<string, string> Glyphs = new Dictionary<string, string>
        {
            ["tasks"] = "M3,4 L5,6 L8,2 M10,4 H14 M3,10 L5,12 L8,8 M10,10 H14",
            ["review"] = "M8,2 A6,6 0 1 1 7.9,2 M8,5 V8 L10,10",
            ["done"] = "M8,2 A6,6 0 1 1 7.9,2 M5,8 L7,10 L11,6",
            ["rejected"] = "M8,2 A6,6 0 1 1 7.9,2 M5.5,5.5 L10.5,10.5 M10.5,5.5 L5.5,10.5",
            ["checklist"] = "M3,3 H6 V6 H3 Z M8,4.5 H14 M3,10 H6 V13 H3 Z M8,11.5 H14",
            ["sheets"] = "M3,2 H10 L13,5 V14 H3 Z M10,2 V5 H13 M5,8 H11 M5,11 H11",
            ["sheet-m"] = "M3,2 H10 L13,5 V14 H3 Z M5,12 V7 L8,10 L11,7 V12",
            ["sheet-a"] = "M3,2 H10 L13,5 V14 H3 Z M5,12 L8,6 L11,12 M6.5,10 H9.5",
            ["sheet-s"] = "M3,2 H10 L13,5 V14 H3 Z M11,7 H6 V9.5 H10 V12 H5",
            ["submittal"] = "M2,4 H14 V13 H2 Z M2,4 L8,9 L14,4",
            ["upload"] = "M8,11 V3 M5,6 L8,3 L11,6 M3,11 V14 H13 V11",
            ["project-link"] = "M6,10 L10,6 M7,4 L9,2 A2.5,2.5 0 0 1 14,7 L12,9 M9,12 L7,14 A2.5,2.5 0 0 1 2,9 L4,7",
            ["schedule"] = "M2,4 H14 V14 H2 Z M2,7 H14 M5,2 V5 M11,2 V5 M5,10 H7 M9,10 H11",
            ["activity"] = "M1,9 H4 L6,4 L9,13 L11,8 H15",
            ["send"] = "M2,8 L14,2 L10,14 L8,9 Z M8,9 L14,2",
            ["settings"] = "M8,5 A3,3 0 1 1 7.9,5 M8,1 V3 M8,13 V15 M1,8 H3 M13,8 H15 M3,3 L4.5,4.5 M11.5,11.5 L13,13 M3,13 L4.5,11.5 M11.5,4.5 L13,3"
        };

        internal static ImageSource Render(string icon, int px, string hexColor)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor ?? "#64748b"));
            brush.Freeze();
            string data;
            if (icon == null || !Glyphs.TryGetValue(icon, out data)) data = Glyphs["sheets"];
            var pen = new Pen(brush, px >= 32 ? 1.4 : 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(px / 16.0, px / 16.0));
                dc.DrawGeometry(null, pen, Geometry.Parse(data));
            }
            var bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }
    }
}
