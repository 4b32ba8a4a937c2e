/*
 * Builds and caches input-prompt sprites: round face buttons, menu and plus icons, shoulder pills,
 * keyboard keys and mouse buttons. Each public getter forms a string key and returns the
 * SpriteCache entry when one exists and has not been destroyed. Otherwise it paints layered
 * antialiased shapes into a Color32 buffer at twice the output size, composites a text glyph
 * rendered by Windows GDI on top, and hands the buffer to BuildDownsampledSprite, whose result is
 * stored under the key. Buffer row 0 is the top row, matching GDI, and the downsampler flips rows
 * for Unity's bottom-up textures. Layers blend in call order, so later shapes and the glyph cover
 * earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace SyleNia.Runtime
{
    /// <summary>
    /// Vector-realistic control prompts modeled as multi-layer shapes (outer bezel,
    /// inner well, inset ring) with GDI glyph compositing.
    /// </summary>
    internal static class PromptSpriteGenerator
    {
        /// <summary>
        /// Keyed by each getter's string with ordinal comparison. The getters test entries with
        /// Unity's overloaded != null, so an entry whose Sprite has been destroyed reads as null
        /// and is rebuilt and overwritten rather than returned.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);

        // ── Win32 GDI ──

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// With a null section handle, ppvBits receives a pointer to the bitmap's pixel memory,
        /// which CompositeGdiTextSs copies out after drawing.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(
            IntPtr hdc, ref BITMAPINFOHEADER pbmi, uint iUsage, out IntPtr ppvBits,
            IntPtr hSection, uint dwOffset);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        private static extern int SetBkMode(IntPtr hdc, int iBkMode);

        [DllImport("gdi32.dll")]
        private static extern uint SetTextColor(IntPtr hdc, uint crColor);

        /// <summary>
        /// A negative nHeight asks GDI for a font whose character height, not cell height, is that
        /// many pixels.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFontW(
            int nHeight, int nWidth, int nEscapement, int nOrientation, int fnWeight,
            uint fdwItalic, uint fdwUnderline, uint fdwStrikeOut, uint fdwCharSet,
            uint fdwOutputPrecision, uint fdwClipPrecision, uint fdwQuality,
            uint fdwPitchAndFamily, string lpszFace);

        [DllImport("gdi32.dll")]
        private static extern bool GdiFlush();

        /// <summary>
        /// An nCount of -1 makes DrawTextW measure the string up to its terminator; lpRect is the
        /// box the text is aligned and clipped in.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int DrawTextW(IntPtr hDC, string lpchText, int nCount, ref RECT lpRect, uint uFormat);

        /// <summary>
        /// Field order matches the Win32 RECT, so it marshals by reference unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Passed where CreateDIBSection takes a BITMAPINFO. With 32 bits per pixel and
        /// biCompression 0 (BI_RGB), no colour table follows, so the header alone is enough; biSize
        /// must hold the struct's marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        /// <summary>
        /// Win32 values. Background mode TRANSPARENT leaves pixels around glyphs untouched, and
        /// ANTIALIASED_QUALITY asks for grayscale rather than ClearType smoothing, so the colour
        /// channels of a white glyph carry the same coverage.
        /// </summary>
        private const int TRANSPARENT = 1;
        private const int FW_BOLD = 700;
        private const int FW_EXTRABOLD = 800;
        private const uint ANTIALIASED_QUALITY = 4;
        /// <summary>
        /// DT_VCENTER takes effect only together with DT_SINGLELINE, and DT_NOPREFIX keeps an
        /// '&amp;' in a label from being read as an underline prefix.
        /// </summary>
        private const uint DT_CENTER = 0x00000001;
        private const uint DT_VCENTER = 0x00000004;
        private const uint DT_SINGLELINE = 0x00000020;
        private const uint DT_NOPREFIX = 0x00000800;

        // ═══════════════════════════════════════════════════════════
        //  PUBLIC API
        // ═══════════════════════════════════════════════════════════

        public static Sprite GetXboxFace(char letter, Color32 fill)
        {
            // Round face button in a given colour. A dark bezel disc of radius 112 goes down
            // first, then the fill disc of radius 102 over it, leaving a 10-pixel dark band. A
            // faint white ring of radius 99 and thickness 5 sits inside the body, and the letter
            // is drawn in extra-bold white across the whole buffer. The key holds the letter and
            // the fill's RGB as hex, e.g. 'A' with (16,124,16) gives xbox_face_A_107C10; fill.a is
            // not part of it.
            string cacheKey = $"xbox_face_{letter}_{fill.r:X2}{fill.g:X2}{fill.b:X2}";
            if (SpriteCache.TryGetValue(cacheKey, out Sprite existing) && existing != null)
                return existing;

            // Coordinates below are in the 256x256 buffer, centre (128,128).
            // BuildDownsampledSprite derives a scale of 256/128 = 2, so every radius halves in the
            // final 128x128 sprite.
            const int outW = 128, outH = 128;
            const int ssW = 256, ssH = 256;
            Color32[] ss = new Color32[ssW * ssH];

            // Outer bezel ring (dark)
            DrawCircleSs(ss, ssW, ssH, 128f, 128f, 112f, new Color32(18, 20, 24, 235));
            // Main body (color)
            DrawCircleSs(ss, ssW, ssH, 128f, 128f, 102f, fill);
            // Inner highlight ring (subtle)
            DrawCircleRingSs(ss, ssW, ssH, 128f, 128f, 99f, 5f, new Color32(255, 255, 255, 70));
            // Glyph
            CompositeGdiTextSs(ss, ssW, ssH, letter.ToString(), 126, FW_EXTRABOLD, 0, 0, ssW, ssH,
                new Color32(255, 255, 255, 255));

            Sprite sprite = BuildDownsampledSprite(cacheKey, ss, ssW, ssH, outW, outH);
            SpriteCache[cacheKey] = sprite;
            return sprite;
        }

        /// <summary>
        /// Fixed-colour face button: a light disc of radius 110 under a dark well of radius 98,
        /// leaving a 12-pixel light ring, and a bold glyph at 120 px. The key holds only the
        /// letter, since no colour is passed in.
        /// </summary>
        public static Sprite GetSwitchFace(char letter)
        {
            string cacheKey = $"switch_face_{letter}";
            if (SpriteCache.TryGetValue(cacheKey, out Sprite existing) && existing != null)
                return existing;

            const int outW = 128, outH = 128;
            const int ssW = 256, ssH = 256;
            Color32[] ss = new Color32[ssW * ssH];

            // Outer ring (light)
            DrawCircleSs(ss, ssW, ssH, 128f, 128f, 110f, new Color32(235, 240, 246, 245));
            // Inner well (dark)
            DrawCircleSs(ss, ssW, ssH, 128f, 128f, 98f, new Color32(38, 42, 48, 250));
            // Glyph
            CompositeGdiTextSs(ss, ssW, ssH, letter.ToString(), 120, FW_BOLD, 0, 0, ssW, ssH,
                new Color32(248, 250, 252, 255));

            Sprite sprite = BuildDownsampledSprite(cacheKey, ss, ssW, ssH, outW, outH);
            SpriteCache[cacheKey] = sprite;
            return sprite;
        }

        /// <summary>
        /// Light ring and dark well like GetSwitchFace, then a plus (isSwitchPlus) or three-bar
        /// glyph drawn as rounded rectangles instead of text, so this sprite needs no GDI. There
        /// are two keys, one per flag value.
        /// </summary>
        public static Sprite GetControllerMenuIcon(bool isSwitchPlus)
        {
            string cacheKey = isSwitchPlus ? "switch_plus" : "xbox_menu";
            if (SpriteCache.TryGetValue(cacheKey, out Sprite existing) && existing != null)
                return existing;

            const int outW = 128, outH = 128;
            const int ssW = 256, ssH = 256;
            Color32[] ss = new Color32[ssW * ssH];

            // Outer ring
            DrawCircleSs(ss, ssW, ssH, 128f, 128f, 108f, new Color32(230, 236, 244, 240));
            // Inner well (dark)
            DrawCircleSs(ss, ssW, ssH, 128f, 128f, 97f, new Color32(34, 38, 46, 248));

            Color32 glyph = new Color32(250, 252, 255, 255);
            // Plus: a 108x24 horizontal bar (x 74-182, y 116-140) and the same bar transposed,
            // both centred on (128,128). Their overlap is painted twice at full alpha, which
            // BlendPixel leaves unchanged.
            if (isSwitchPlus)
            {
                // Two crossing bars
                DrawRoundedRectSs(ss, ssW, ssH, 74f, 116f, 182f, 140f, 10f, glyph);
                DrawRoundedRectSs(ss, ssW, ssH, 116f, 74f, 140f, 182f, 10f, glyph);
            }
            else
            {
                // Three stacked bars
                DrawRoundedRectSs(ss, ssW, ssH, 74f, 84f, 182f, 100f, 8f, glyph);
                // Bars are 16 px tall with 20 px gaps (tops at 84, 120, 156); the middle one spans
                // 120-136, centred on row 128.
                DrawRoundedRectSs(ss, ssW, ssH, 74f, 120f, 182f, 136f, 8f, glyph);
                DrawRoundedRectSs(ss, ssW, ssH, 74f, 156f, 182f, 172f, 8f, glyph);
            }

            Sprite sprite = BuildDownsampledSprite(cacheKey, ss, ssW, ssH, outW, outH);
            SpriteCache[cacheKey] = sprite;
            return sprite;
        }

        /// <summary>
        /// Rounded pill in a 2:1 slot: output 192x96 from a 384x192 buffer, an outer rounded
        /// rectangle with an inner one inset 10 px, and the label centred in a box inset 20 px.
        /// Both theme colour sets are fixed here; only label and lightTheme form the key.
        /// </summary>
        public static Sprite GetShoulderPill(string label, bool lightTheme)
        {
            string cacheKey = "shoulder_" + label + (lightTheme ? "_light" : "_dark");
            if (SpriteCache.TryGetValue(cacheKey, out Sprite existing) && existing != null)
                return existing;

            const int outW = 192, outH = 96;
            const int ssW = 384, ssH = 192;
            Color32[] ss = new Color32[ssW * ssH];

            Color32 outer = lightTheme
                ? new Color32(255, 255, 255, 250)
                : new Color32(226, 232, 242, 245);
            Color32 inner = lightTheme
                ? new Color32(236, 240, 246, 248)
                : new Color32(36, 40, 48, 248);
            Color32 text = lightTheme
                ? new Color32(28, 32, 38, 255)
                : new Color32(250, 252, 255, 255);

            // The outer shape is 352x156 with corner radius 44. That is under half its height of
            // 78, so the ends are rounded corners with a straight middle, not semicircles.
            DrawRoundedRectSs(ss, ssW, ssH, 16f, 18f, 368f, 174f, 44f, outer);
            DrawRoundedRectSs(ss, ssW, ssH, 26f, 28f, 358f, 164f, 36f, inner);

            // label must be non-null here, since its Length is read. One-character labels get 104
            // px and longer ones 92 px, inside a 344x152 text box.
            int fontPx = label.Length <= 1 ? 104 : 92;
            CompositeGdiTextSs(ss, ssW, ssH, label, fontPx, FW_EXTRABOLD, 20, 20, ssW - 20, ssH - 20, text);

            Sprite sprite = BuildDownsampledSprite(cacheKey, ss, ssW, ssH, outW, outH);
            SpriteCache[cacheKey] = sprite;
            return sprite;
        }

        /// <summary>
        /// Keycap prompt for a key, or a mouse drawing for Mouse0-Mouse2. The key is built from the
        /// formatted label, so KeyCodes that share a label (LeftShift and RightShift both give
        /// SHIFT) share one sprite. Three layers are drawn inside a bezel rectangle chosen by slot
        /// and label length: a light frame, a dark well inset 6 px, and a cap face. The cap face is
        /// inset 12 px at the sides, 10 at the top and 22 at the bottom, so a 16 px band of well
        /// shows below the cap against 4 px above it.
        /// </summary>
        public static Sprite GetKeyboardKeySprite(KeyCode kc, bool wideSlot2x1)
        {
            if (kc == KeyCode.Mouse0 || kc == KeyCode.Mouse1 || kc == KeyCode.Mouse2)
                return GetMouseButtonSprite(kc, wideSlot2x1);

            string label = FormatKeyLabel(kc);
            string cacheKey = $"kbm_{label}_{(wideSlot2x1 ? "2x1" : "1x1")}";
            if (SpriteCache.TryGetValue(cacheKey, out Sprite existing) && existing != null)
                return existing;

            // A 2x1 slot yields a 192x96 sprite and a 1x1 slot a 128x128 one. The buffer is always
            // twice each side, matching the scale of 2 the downsampler derives.
            int outW = wideSlot2x1 ? 192 : 128;
            int outH = wideSlot2x1 ? 96 : 128;
            int ssW = outW * 2, ssH = outH * 2;
            Color32[] ss = new Color32[ssW * ssH];

            // In a 2x1 slot, labels of one or two characters get a square 176x176 bezel centred on
            // (192,96) (x 104-280, y 8-184). Labels of three or more get the full-width 356x160
            // bezel, and a 1x1 slot always gets a 224x224 bezel.
            bool longLabelWide = wideSlot2x1 && label.Length >= 3;

            float bezelL, bezelT, bezelR, bezelB, bezelR2;
            if (wideSlot2x1 && !longLabelWide)
            {
                bezelL = 104f; bezelT = 8f; bezelR = 280f; bezelB = 184f; bezelR2 = 30f;
            }
            else if (wideSlot2x1)
            {
                bezelL = 14f; bezelT = 16f; bezelR = 370f; bezelB = 176f; bezelR2 = 28f;
            }
            else
            {
                bezelL = 16f; bezelT = 16f; bezelR = 240f; bezelB = 240f; bezelR2 = 36f;
            }

            // Outer frame (light ring)
            DrawRoundedRectSs(ss, ssW, ssH, bezelL, bezelT, bezelR, bezelB, bezelR2,
                new Color32(226, 232, 242, 248));
            // Inner well (dark)
            DrawRoundedRectSs(ss, ssW, ssH, bezelL + 6f, bezelT + 6f, bezelR - 6f, bezelB - 6f, bezelR2 - 5f,
                new Color32(26, 30, 38, 252));
            // Key cap face
            DrawRoundedRectSs(ss, ssW, ssH, bezelL + 12f, bezelT + 10f, bezelR - 12f, bezelB - 22f, bezelR2 - 10f,
                new Color32(52, 59, 72, 255));

            // Width of the cap face: 152 for the square wide bezel, 332 for the full-width one,
            // 200 for 1x1.
            int interiorW = (int)(bezelR - bezelL - 24f);
            int fontPx;
            // Font size falls with label length. "A" gets 122 in 1x1 and 96 in 2x1, "F1" 96 or 80,
            // and "ESC" 74 in either. "BKSP" gets 52 in 1x1 and 64 in 2x1, where longLabelWide
            // holds.
            if (label.Length == 1) fontPx = wideSlot2x1 ? 96 : 122;
            else if (label.Length == 2) fontPx = wideSlot2x1 ? 80 : 96;
            else if (label.Length == 3) fontPx = 74;
            else fontPx = longLabelWide ? 64 : 52;

            // A label of five or more characters with longLabelWide false can only be in a 1x1
            // slot. There interiorW is always 240 - 16 - 24 = 200, so such labels, e.g. "SPACE",
            // always get 46.
            if (!longLabelWide && label.Length >= 5 && interiorW < 210)
                fontPx = 46;

            // Text is centred in the cap face box, but the box starts 8 px below the bezel top
            // rather than the face's 10.
            CompositeGdiTextSs(ss, ssW, ssH, label, fontPx, FW_EXTRABOLD,
                (int)(bezelL + 12f), (int)(bezelT + 8f),
                (int)(bezelR - 12f), (int)(bezelB - 22f),
                new Color32(252, 253, 255, 255));

            Sprite sprite = BuildDownsampledSprite(cacheKey, ss, ssW, ssH, outW, outH);
            SpriteCache[cacheKey] = sprite;
            return sprite;
        }

        /// <summary>
        /// Draws a mouse outline: a light rounded body with a dark inset at 8 px, and the pressed
        /// button filled in orange. It is reached only from GetKeyboardKeySprite for Mouse0-Mouse2,
        /// and the key uses the enum name, e.g. mouse_Mouse0_1x1.
        /// </summary>
        private static Sprite GetMouseButtonSprite(KeyCode mouseBtn, bool wideSlot2x1)
        {
            string cacheKey = $"mouse_{mouseBtn}_{(wideSlot2x1 ? "2x1" : "1x1")}";
            if (SpriteCache.TryGetValue(cacheKey, out Sprite existing) && existing != null)
                return existing;

            int outW = wideSlot2x1 ? 192 : 128;
            int outH = wideSlot2x1 ? 96 : 128;
            int ssW = outW * 2, ssH = outH * 2;
            Color32[] ss = new Color32[ssW * ssH];

            float cx = ssW * 0.5f;
            float cy = ssH * 0.5f;
            // Half-width and half-height of the body. The corner radius equals the half-width, so
            // top and bottom are full semicircles; in 1x1 the body spans x 56-200 and y 24-232.
            float bodyX = wideSlot2x1 ? 58f : 72f;
            float bodyY = wideSlot2x1 ? 82f : 104f;
            float bodyRadius = bodyX;

            float bLeft = cx - bodyX;
            float bTop = cy - bodyY;
            float bRight = cx + bodyX;
            float bBottom = cy + bodyY;
            // Line splitting the buttons from the palm, 44% down the body: 24 + 208 * 0.44 =
            // 115.52 in 1x1.
            float bCenterY = bTop + (bBottom - bTop) * 0.44f;

            Color32 cBodyLight = new Color32(238, 242, 248, 250);
            Color32 cBodyDark = new Color32(34, 39, 48, 252);
            Color32 cAccent = new Color32(255, 138, 24, 255);

            DrawRoundedRectSs(ss, ssW, ssH, bLeft, bTop, bRight, bBottom, bodyRadius, cBodyLight);
            DrawRoundedRectSs(ss, ssW, ssH, bLeft + 8f, bTop + 8f, bRight - 8f, bBottom - 8f, bodyRadius - 7f, cBodyDark);

            // Highlight active button
            if (mouseBtn == KeyCode.Mouse0)
            {
                // Left button: the clip box covers the left half above the divider, ending 4 px
                // left of centre and 3 px above the split, so only that part of the dark inner
                // body turns orange.
                HighlightMouseHalfSs(ss, ssW, ssH, bLeft + 10f, bTop + 10f, cx - 4f, bCenterY - 3f,
                    bLeft + 8f, bTop + 8f, bRight - 8f, bBottom - 8f, bodyRadius - 7f, cAccent);
            }
            else if (mouseBtn == KeyCode.Mouse1)
            {
                // Right button: the mirrored clip box, starting 4 px right of centre.
                HighlightMouseHalfSs(ss, ssW, ssH, cx + 4f, bTop + 10f, bRight - 10f, bCenterY - 3f,
                    bLeft + 8f, bTop + 8f, bRight - 8f, bBottom - 8f, bodyRadius - 7f, cAccent);
            }

            // Divider bars are drawn after the highlight so they stay light over the orange fill.
            // One 6 px horizontal bar crosses the inner body at the split, and one 6 px vertical
            // bar runs from the top down to it.
            DrawRoundedRectSs(ss, ssW, ssH, bLeft + 8f, bCenterY - 3f, bRight - 8f, bCenterY + 3f, 2f, cBodyLight);
            DrawRoundedRectSs(ss, ssW, ssH, cx - 3f, bTop + 8f, cx + 3f, bCenterY, 2f, cBodyLight);

            // Mouse2 paints the wheel orange; the other buttons leave it light. In 1x1 the wheel
            // is 18 px wide and runs from y 48 down to 101.52.
            Color32 wheelColor = mouseBtn == KeyCode.Mouse2 ? cAccent : cBodyLight;
            DrawRoundedRectSs(ss, ssW, ssH, cx - 9f, bTop + 24f, cx + 9f, bCenterY - 14f, 8f, wheelColor);

            Sprite sprite = BuildDownsampledSprite(cacheKey, ss, ssW, ssH, outW, outH);
            SpriteCache[cacheKey] = sprite;
            return sprite;
        }

        /// <summary>
        /// Short uppercase text for a key. Digit-row keys drop the "Alpha" prefix (Alpha7 gives
        /// "7"), and letters and F1-F12 use the enum name. A fixed list maps common keys to
        /// abbreviations. Any other key gives its upper-cased name cut to five characters, e.g.
        /// PageUp gives "PAGEU" and Home stays "HOME". Every label is therefore at most five
        /// characters long.
        /// </summary>
        public static string FormatKeyLabel(KeyCode kc)
        {
            // The range tests rely on Unity's KeyCode values for Alpha0-9, A-Z and F1-F12 each
            // being consecutive.
            if (kc >= KeyCode.Alpha0 && kc <= KeyCode.Alpha9)
                return kc.ToString().Replace("Alpha", "");
            if (kc >= KeyCode.A && kc <= KeyCode.Z)
                return kc.ToString().ToUpperInvariant();
            if (kc >= KeyCode.F1 && kc <= KeyCode.F12)
                return kc.ToString().ToUpperInvariant();

            switch (kc)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter: return "ENT";
                case KeyCode.Escape: return "ESC";
                case KeyCode.Space: return "SPACE";
                case KeyCode.Backspace: return "BKSP";
                case KeyCode.Tab: return "TAB";
                case KeyCode.LeftShift:
                case KeyCode.RightShift: return "SHIFT";
                case KeyCode.LeftControl:
                case KeyCode.RightControl: return "CTRL";
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt: return "ALT";
                case KeyCode.Delete: return "DEL";
                case KeyCode.UpArrow: return "UP";
                case KeyCode.DownArrow: return "DN";
                case KeyCode.LeftArrow: return "LEFT";
                case KeyCode.RightArrow: return "RGHT";
                default:
                    string name = kc.ToString().ToUpperInvariant();
                    return name.Length <= 5 ? name : name.Substring(0, 5);
            }
        }

        // ═══════════════════════════════════════════════════════════
        //  INTERNAL: SUPERSAMPLED BUFFER → ALPHA-WEIGHTED SPRITE
        // ═══════════════════════════════════════════════════════════

        private static Sprite BuildDownsampledSprite(
            string name, Color32[] ss, int ssW, int ssH, int outW, int outH)
        {
            // Halves the buffer into final pixels by averaging each 2x2 block weighted by alpha,
            // then wraps them in a Texture2D and a centred Sprite at 100 pixels per unit. scale
            // comes from the widths alone, and callers always pass a buffer twice each output
            // side. With scale 2, the four corner samples below make up the whole block.
            Color32[] final = new Color32[outW * outH];
            int scale = ssW / outW;
            for (int y = 0; y < outH; y++)
            {
                // Unity textures start at the bottom row while the buffer starts at the top, so
                // output row y reads buffer block row outH-1-y. For outH 128, y 0 reads buffer
                // rows 254 and 255.
                int by0 = (outH - 1 - y) * scale;
                int by1 = by0 + (scale - 1);
                int dstRow = y * outW;
                for (int x = 0; x < outW; x++)
                {
                    int bx0 = x * scale;
                    int bx1 = bx0 + (scale - 1);

                    Color32 c00 = ss[by0 * ssW + bx0];
                    Color32 c10 = ss[by0 * ssW + bx1];
                    Color32 c01 = ss[by1 * ssW + bx0];
                    Color32 c11 = ss[by1 * ssW + bx1];

                    // Weighting colour by alpha keeps transparent buffer pixels, which hold black
                    // RGB, from darkening edges.
                    int wa = c00.a + c10.a + c01.a + c11.a;
                    if (wa == 0)
                    {
                        final[dstRow + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    // Adding wa/2 rounds to nearest. E.g. two opaque white samples and two empty
                    // ones give wa 510, red (2*255*255 + 255)/510 = 255, and alpha (510+2)>>2 =
                    // 128.
                    int br = (c00.r * c00.a + c10.r * c10.a + c01.r * c01.a + c11.r * c11.a + (wa >> 1)) / wa;
                    int bg = (c00.g * c00.a + c10.g * c10.a + c01.g * c01.a + c11.g * c11.a + (wa >> 1)) / wa;
                    int bb = (c00.b * c00.a + c10.b * c10.a + c01.b * c01.a + c11.b * c11.a + (wa >> 1)) / wa;
                    int ba = (wa + 2) >> 2;
                    final[dstRow + x] = new Color32((byte)br, (byte)bg, (byte)bb, (byte)ba);
                }
            }

            Texture2D tex = new Texture2D(outW, outH, TextureFormat.RGBA32, false);
            tex.name = "LannovikPromptTex_" + name;
            // HideAndDontSave keeps the texture out of the hierarchy, out of scene saves and out
            // of unused-asset unloading, so it lives until it is destroyed explicitly.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(final);
            // There are no mipmaps to update, and the texture stays CPU-readable.
            tex.Apply(false, false);

            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, outW, outH), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "LannovikPrompt_" + name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // ═══════════════════════════════════════════════════════════
        //  GDI TEXT COMPOSITING INTO SUPERSAMPLED RGBA BUFFER
        // ═══════════════════════════════════════════════════════════

        private static void CompositeGdiTextSs(
            Color32[] ss, int ssW, int ssH, string text, int fontPx, int weight,
            int rcLeft, int rcTop, int rcRight, int rcBottom, Color32 color)
        {
            // Draws text with GDI into an offscreen 32-bit bitmap the size of the buffer and
            // blends the result into the buffer in the given colour. The text is drawn white, so a
            // colour byte of each DIB pixel is its coverage; the green byte is read. Early returns
            // and exceptions still run the finally block, which releases what was created. On
            // failure the buffer keeps its shapes without text.
            IntPtr memDC = IntPtr.Zero;
            IntPtr hBitmap = IntPtr.Zero;
            IntPtr oldBmp = IntPtr.Zero;
            IntPtr font = IntPtr.Zero;
            IntPtr oldFont = IntPtr.Zero;

            try
            {
                memDC = CreateCompatibleDC(IntPtr.Zero);
                if (memDC == IntPtr.Zero) return;

                // A negative biHeight makes the DIB top-down, so DIB row y is buffer row y with no
                // flip.
                BITMAPINFOHEADER bmi = new BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER)),
                    biWidth = ssW,
                    biHeight = -ssH, // top-down DIB
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = 0
                };

                hBitmap = CreateDIBSection(memDC, ref bmi, 0, out IntPtr bitsPtr, IntPtr.Zero, 0);
                if (hBitmap == IntPtr.Zero || bitsPtr == IntPtr.Zero) return;

                oldBmp = SelectObject(memDC, hBitmap);

                // A negative height asks for a character height of fontPx pixels, and charset 1 is
                // DEFAULT_CHARSET. If the font cannot be made, the text uses the DC's current
                // font.
                font = CreateFontW(-fontPx, 0, 0, 0, weight, 0, 0, 0, 1, 0, 0,
                    ANTIALIASED_QUALITY, 0, "Segoe UI");
                if (font != IntPtr.Zero)
                    oldFont = SelectObject(memDC, font);

                SetBkMode(memDC, TRANSPARENT);
                // COLORREF white, so the R, G and B bytes all hold the glyph coverage.
                SetTextColor(memDC, 0x00FFFFFF);

                RECT rc = new RECT { Left = rcLeft, Top = rcTop, Right = rcRight, Bottom = rcBottom };
                DrawTextW(memDC, text, -1, ref rc, DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
                // GDI may still hold the text in its batch, and the DIB's bits are read directly
                // below, so the batch is flushed first.
                GdiFlush();

                byte[] dib = new byte[ssW * ssH * 4];
                // At 32 bits the DIB rows need no padding, and each pixel is stored B,G,R,A, so
                // pixel (x,y) starts at (y*ssW + x)*4.
                Marshal.Copy(bitsPtr, dib, 0, dib.Length);

                // DrawTextW clips to rc unless DT_NOCLIP is given, so scanning only the box
                // clamped to the buffer misses no glyph pixels.
                int yStart = rcTop < 0 ? 0 : rcTop;
                int yEnd = rcBottom > ssH ? ssH : rcBottom;
                int xStart = rcLeft < 0 ? 0 : rcLeft;
                int xEnd = rcRight > ssW ? ssW : rcRight;
                for (int y = yStart; y < yEnd; y++)
                {
                    int row = y * ssW;
                    for (int x = xStart; x < xEnd; x++)
                    {
                        int di = (row + x) * 4;
                        byte mask = dib[di + 1];
                        if (mask == 0) continue;
                        // Coverage is scaled by the colour's alpha with rounding: mask 128 with
                        // alpha 255 gives 128.
                        int srcA = (mask * color.a + 127) / 255;
                        BlendPixel(ref ss[row + x], color.r, color.g, color.b, srcA);
                    }
                }
            }
            catch
            {
                // The glyph is skipped when GDI rendering fails.
            }
            finally
            {
                // Objects are selected back out of the DC before they are deleted, since GDI
                // objects still selected into a DC should not be deleted; the DC goes last.
                if (oldFont != IntPtr.Zero && memDC != IntPtr.Zero)
                    SelectObject(memDC, oldFont);
                if (font != IntPtr.Zero)
                    DeleteObject(font);
                if (oldBmp != IntPtr.Zero && memDC != IntPtr.Zero)
                    SelectObject(memDC, oldBmp);
                if (hBitmap != IntPtr.Zero)
                    DeleteObject(hBitmap);
                if (memDC != IntPtr.Zero)
                    DeleteDC(memDC);
            }
        }

        // ═══════════════════════════════════════════════════════════
        //  ANTIALIASED SHAPE PRIMITIVES (SIGNED-DISTANCE FILL)
        // ═══════════════════════════════════════════════════════════

        private static void DrawCircleSs(Color32[] ss, int w, int h, float cx, float cy, float radius, Color32 col)
        {
            // Fills a disc with about one pixel of antialiased edge, blending into the buffer.
            // Only a box of radius+2 around the centre, clipped to the buffer, is visited. Pixels
            // are sampled at their centres (+0.5), and coverage is 1 up to radius-0.3 from the
            // centre and 0 from radius+0.7. E.g. with radius 102, distance 101 gives full colour
            // and 102.2 gives half alpha.
            int minX = Math.Max(0, (int)(cx - radius - 2f));
            int maxX = Math.Min(w - 1, (int)(cx + radius + 2f));
            int minY = Math.Max(0, (int)(cy - radius - 2f));
            int maxY = Math.Min(h - 1, (int)(cy + radius + 2f));

            for (int y = minY; y <= maxY; y++)
            {
                float pyc = y + 0.5f - cy;
                int rowBase = y * w;
                for (int x = minX; x <= maxX; x++)
                {
                    float pxc = x + 0.5f - cx;
                    float dist = (float)Math.Sqrt(pxc * pxc + pyc * pyc);
                    float coverage = Clamp01(radius + 0.7f - dist);
                    if (coverage <= 0f) continue;
                    int srcA = (int)(col.a * coverage + 0.5f);
                    BlendPixel(ref ss[rowBase + x], col.r, col.g, col.b, srcA);
                }
            }
        }

        /// <summary>
        /// Like DrawCircleSs, but covers a band of the given thickness centred on the radius,
        /// measured by distance from the circle instead of from the centre. For radius 99 and
        /// thickness 5 it is full between 96.8 and 101.2 and fades out by 95.8 and 102.2.
        /// </summary>
        private static void DrawCircleRingSs(Color32[] ss, int w, int h, float cx, float cy, float radius,
            float thickness, Color32 col)
        {
            float half = thickness * 0.5f;
            int minX = Math.Max(0, (int)(cx - radius - half - 2f));
            int maxX = Math.Min(w - 1, (int)(cx + radius + half + 2f));
            int minY = Math.Max(0, (int)(cy - radius - half - 2f));
            int maxY = Math.Min(h - 1, (int)(cy + radius + half + 2f));

            for (int y = minY; y <= maxY; y++)
            {
                float pyc = y + 0.5f - cy;
                int rowBase = y * w;
                for (int x = minX; x <= maxX; x++)
                {
                    float pxc = x + 0.5f - cx;
                    float dist = (float)Math.Sqrt(pxc * pxc + pyc * pyc);
                    float delta = Math.Abs(dist - radius);
                    float coverage = Clamp01(half + 0.7f - delta);
                    if (coverage <= 0f) continue;
                    int srcA = (int)(col.a * coverage + 0.5f);
                    BlendPixel(ref ss[rowBase + x], col.r, col.g, col.b, srcA);
                }
            }
        }

        /// <summary>
        /// Rounded rectangle from a signed distance. The rectangle is shrunk by radius on each side
        /// to a core box of half-extents hx, hy, and sd is the distance to that core minus radius,
        /// negative inside. Coverage ramps as in DrawCircleSs, over 0.7 - sd.
        /// </summary>
        private static void DrawRoundedRectSs(Color32[] ss, int w, int h, float left, float top,
            float right, float bottom, float radius, Color32 col)
        {
            float rcx = (left + right) * 0.5f;
            float rcy = (top + bottom) * 0.5f;
            float hx = (right - left) * 0.5f - radius;
            float hy = (bottom - top) * 0.5f - radius;
            // When radius reaches half a side, the core has zero size on that axis, giving
            // semicircular ends as for the mouse body. The clamp keeps a larger radius from making
            // the core negative.
            if (hx < 0f) hx = 0f;
            if (hy < 0f) hy = 0f;

            int minX = Math.Max(0, (int)(left - 2f));
            int maxX = Math.Min(w - 1, (int)(right + 2f));
            int minY = Math.Max(0, (int)(top - 2f));
            int maxY = Math.Min(h - 1, (int)(bottom + 2f));

            for (int y = minY; y <= maxY; y++)
            {
                float py = Math.Abs(y + 0.5f - rcy) - hy;
                int rowBase = y * w;
                for (int x = minX; x <= maxX; x++)
                {
                    float px = Math.Abs(x + 0.5f - rcx) - hx;
                    float qx = px > 0f ? px : 0f;
                    float qy = py > 0f ? py : 0f;
                    float outside = (float)Math.Sqrt(qx * qx + qy * qy);
                    // inside is the negative distance to the nearest core edge when the pixel lies
                    // within the core on both axes, and 0 otherwise, so sd holds inside the core
                    // as well.
                    float inside = Math.Min(Math.Max(px, py), 0f);
                    float sd = outside + inside - radius;
                    float coverage = Clamp01(0.7f - sd);
                    if (coverage <= 0f) continue;
                    int srcA = (int)(col.a * coverage + 0.5f);
                    BlendPixel(ref ss[rowBase + x], col.r, col.g, col.b, srcA);
                }
            }
        }

        /// <summary>
        /// Paints the rounded-rectangle shape of the body's inner rectangle with the same distance
        /// formula as DrawRoundedRectSs, but only at pixels inside the clip box. The clip bounds
        /// are truncated to int and inclusive on both ends, so one mouse button's area is filled
        /// without touching the rest of the body.
        /// </summary>
        private static void HighlightMouseHalfSs(Color32[] ss, int w, int h,
            float clipL, float clipT, float clipR, float clipB,
            float bodyL, float bodyT, float bodyR, float bodyB, float radius, Color32 col)
        {
            float rcx = (bodyL + bodyR) * 0.5f;
            float rcy = (bodyT + bodyB) * 0.5f;
            float hx = (bodyR - bodyL) * 0.5f - radius;
            float hy = (bodyB - bodyT) * 0.5f - radius;

            int minX = Math.Max(0, (int)clipL);
            int maxX = Math.Min(w - 1, (int)clipR);
            int minY = Math.Max(0, (int)clipT);
            int maxY = Math.Min(h - 1, (int)clipB);

            for (int y = minY; y <= maxY; y++)
            {
                float py = Math.Abs(y + 0.5f - rcy) - hy;
                int rowBase = y * w;
                for (int x = minX; x <= maxX; x++)
                {
                    float px = Math.Abs(x + 0.5f - rcx) - hx;
                    float qx = px > 0f ? px : 0f;
                    float qy = py > 0f ? py : 0f;
                    float outside = (float)Math.Sqrt(qx * qx + qy * qy);
                    float inside = Math.Min(Math.Max(px, py), 0f);
                    float sd = outside + inside - radius;
                    float coverage = Clamp01(0.7f - sd);
                    if (coverage <= 0f) continue;
                    int srcA = (int)(col.a * coverage + 0.5f);
                    BlendPixel(ref ss[rowBase + x], col.r, col.g, col.b, srcA);
                }
            }
        }

        /// <summary>
        /// Source-over blend of a straight-alpha colour at alpha sa into dst. An opaque source or
        /// an empty destination takes the source colour outright, and alpha becomes the larger of
        /// the two. Otherwise the output alpha is sa plus dst.a scaled by 255-sa, and each channel
        /// is the alpha-weighted mix divided by it. E.g. sa 128 white over opaque black gives outA
        /// = 128 + 127 = 255 and red = 255*128*255 / (255*255) = 128.
        /// </summary>
        private static void BlendPixel(ref Color32 dst, byte sr, byte sg, byte sb, int sa)
        {
            if (sa <= 0) return;
            if (sa >= 255 || dst.a == 0)
            {
                dst.r = sr; dst.g = sg; dst.b = sb;
                dst.a = (byte)(sa >= 255 ? 255 : Math.Max(dst.a, sa));
                return;
            }
            int invA = 255 - sa;
            int outA = sa + ((dst.a * invA + 127) / 255);
            if (outA <= 0) return;
            int outR = (sr * sa * 255 + dst.r * dst.a * invA) / (outA * 255);
            int outG = (sg * sa * 255 + dst.g * dst.a * invA) / (outA * 255);
            int outB = (sb * sa * 255 + dst.b * dst.a * invA) / (outA * 255);
            dst.r = (byte)(outR > 255 ? 255 : outR);
            dst.g = (byte)(outG > 255 ? 255 : outG);
            dst.b = (byte)(outB > 255 ? 255 : outB);
            dst.a = (byte)(outA > 255 ? 255 : outA);
        }

        /// <summary>
        /// Limits a coverage value to 0..1, so callers can skip pixels with zero coverage.
        /// </summary>
        private static float Clamp01(float v)
        {
            if (v <= 0f) return 0f;
            if (v >= 1f) return 1f;
            return v;
        }
    }
}
