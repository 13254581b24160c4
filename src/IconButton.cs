/*
 * Renders icon-font glyphs for two owner-drawn button controls. IconPainter resolves the icon font
 * family once, caches one Font per requested size, and draws either the glyph or the fallback text
 * centred in a rectangle. IconButton and IconCheckBox let the base class paint their chrome, then
 * pick a colour from Theme.Current and their own per-theme colours and pass it to IconPainter.Draw
 * on every paint, so a theme change shows up on the next repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZwRecentFiles
{
    // Draws icon-font glyphs (Segoe Fluent Icons, else Segoe MDL2 Assets). When neither font is
    // installed the fallback text is drawn in bold Segoe UI instead.
    internal static class IconPainter
    {
        public const string GlyphOpen = "\uE8E5";
        public const string GlyphFolder = "\uE838";
        public const string GlyphRemove = "\uE711";
        public const string GlyphRefresh = "\uE72C";
        public const string GlyphHide = "\uED1A";
        public const string GlyphBroom = "\uEA99";
        public const string GlyphDelete = "\uE74D";
        public const string GlyphSave = "\uE74E";

        /// <summary>
        /// Both caches are keyed by the requested size, not the final point size, so a fallback
        /// font requested at 14 is stored under 14 while being created at 11.2.
        /// </summary>
        private static readonly Dictionary<float, Font> Fonts = new Dictionary<float, Font>();
        private static readonly Dictionary<float, Font> FallbackFonts = new Dictionary<float, Font>();

        private static string _family;
        private static bool _checked;

        // First installed icon font, looked up once; null when none is available.
        private static string Family
        {
            get
            {
                // _checked is set before probing, so a failed lookup is not retried and Family
                // stays null for the rest of the process.
                if (!_checked)
                {
                    _checked = true;
                    foreach (string name in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
                    {
                        using (Font f = new Font(name, 12f))
                        {
                            // GDI+ silently substitutes a missing family, so compare the resolved name.
                            if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                            {
                                _family = name;
                                break;
                            }
                        }
                    }
                }
                return _family;
            }
        }

        public static void Draw(Graphics g, Rectangle r, string glyph, string fallback, float size, Color color)
        {
            Font font;
            string text;
            if (Family != null)
            {
                if (!Fonts.TryGetValue(size, out font))
                    Fonts[size] = font = new Font(Family, size);
                text = glyph;
            }
            else
            {
                if (!FallbackFonts.TryGetValue(size, out font))
                    FallbackFonts[size] = font = new Font("Segoe UI", size * 0.8f, FontStyle.Bold);
                text = fallback;
            }
            // NoPrefix keeps an ampersand literal, and the centring flags with NoPadding place the
            // single line in the middle of the rectangle.
            TextRenderer.DrawText(g, text, font, r, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // A small icon-glyph button. Theme-aware (tracks Theme.Current); the
    // color is fixed per button.
    internal class IconButton : Button
    {
        private readonly string _glyph;
        private readonly string _fallback;
        private readonly Color _light, _dark; // enabled color per theme
        private readonly float _size;         // glyph font size

        /// <summary>
        /// Defaults the glyph size to 14, the same size IconCheckBox always uses.
        /// </summary>
        public IconButton(string glyph, string fallback, Color light, Color dark) : this(glyph, fallback, light, dark, 14f) { }
        public IconButton(string glyph, string fallback, Color light, Color dark, float size)
        {
            _glyph = glyph; _fallback = fallback; _light = light; _dark = dark; _size = size;
            Size = new Size(34, 34);
            // Text stays empty so the base paint draws only the button chrome and the glyph is the
            // sole content.
            Text = "";
            Margin = new Padding(0);
            Cursor = Cursors.Hand;
            Anchor = AnchorStyles.Top | AnchorStyles.Left;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Base painting runs first so the glyph lands on top of the background and border.
            base.OnPaint(e);
            Theme t = Theme.Current;
            // Disabled buttons use the theme gray regardless of their own colours.
            Color c = Enabled ? (t.Dark ? _dark : _light) : t.Gray;
            IconPainter.Draw(e.Graphics, ClientRectangle, _glyph, _fallback, _size, c);
        }
    }

    // A toggle drawn in the same glyph style as IconButton.
    internal class IconCheckBox : CheckBox
    {
        private readonly string _glyph;
        private readonly string _fallback;
        private readonly Color _light, _dark;

        public IconCheckBox(string glyph, string fallback, Color light, Color dark)
        {
            _glyph = glyph; _fallback = fallback; _light = light; _dark = dark;
            // Button appearance makes the check box paint as a push-style toggle, and AutoSize off
            // keeps the fixed 34x34 size.
            Appearance = Appearance.Button; AutoSize = false;
            Size = new Size(34, 34);
            Text = "";
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Theme t = Theme.Current;
            Color c;
            // Example: a checked, enabled box in the light theme paints in RGB 0,90,180, ignoring
            // its own light colour; unchecked, it falls back to _light or _dark.
            if (!Enabled) c = t.Gray;
            else if (Checked) c = t.Dark ? Color.White : Color.FromArgb(0, 90, 180);
            else c = t.Dark ? _dark : _light;
            IconPainter.Draw(e.Graphics, ClientRectangle, _glyph, _fallback, 14f, c);
        }
    }
}
