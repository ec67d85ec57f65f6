/*
 * Renders a receipt from an order's JSON "bon" block into ESC/POS bytes for a receipt printer.
 * Zeilen picks out the lines array and a size factor, and Zeichnen draws each line with GDI+ onto
 * tall white canvases (Blatt), tracking the next free row in Y. A new canvas starts when space
 * runs out or a "qr" line appears. EscPosBytes then sends each finished canvas as 1-bit raster
 * blocks, followed by the matching printer-side QR command. Fonts are cached per size and disposed
 * at the end of Zeichnen, while the returned bitmaps belong to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BestellCenter;

// ESC/POS-Bon fuer den Bondrucker: der Bon wird lokal (GDI+) als 1-Bit-Rasterbild
// gerendert, QR-Codes erzeugt der Drucker selbst.
public static class BonBild
{
    /// <summary>
    /// Teile and Qrs are paired by index, so Qrs[i] prints right after Teile[i]. Zeichnen adds one
    /// more bitmap at the end, so Teile always holds exactly one entry more than Qrs.
    /// </summary>
    public sealed class Ergebnis
    {
        public readonly List<Bitmap> Teile = new();   // ein Bitmap = ein Druckabschnitt
        public readonly List<string> Qrs = new();     // QR-URL nach dem jeweiligen Abschnitt
    }

    public static byte[] EscPosBytes(JsonElement o, int mm)
    {
        // Null, not an empty array, tells the caller there is nothing to print.
        if (!Zeilen(o, out var lines, out var sk)) return null;
        var erg = Zeichnen(lines, mm, sk);
        try
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 0x1B, 0x40, 0x1C, 0x2E });          // ESC @ (Init), FS . (Kanji aus)
            for (int i = 0; i < erg.Teile.Count; i++)
            {
                Raster(ms, erg.Teile[i]);
                // The final part has no QR, because Teile is one longer than Qrs. Module size is 6
                // dots on 80 mm paper and 5 otherwise.
                if (i < erg.Qrs.Count) Qr(ms, erg.Qrs[i], mm >= 80 ? 6 : 5);
            }
            ms.Write(new byte[] { 0x1B, 0x64, 4, 0x1D, 0x56, 1 });    // Vorschub, Teilschnitt
            return ms.ToArray();
        }
        finally
        {
            // Disposes the cropped clones made by Blatt.Fertig even when writing throws.
            foreach (var bmp in erg.Teile) bmp.Dispose();
        }
    }

    // Zeilen aus dem Bon-Block holen; false wenn nichts zu drucken ist.
    // sk ist der Groessenfaktor (Stil x cfg.fs).
    public static bool Zeilen(JsonElement o, out JsonElement lines, out float sk)
    {
        lines = default;
        sk = 1f;
        if (o.ValueKind != JsonValueKind.Object) return false;
        if (!o.TryGetProperty("bon", out var b) || b.ValueKind != JsonValueKind.Object) return false;
        if (!b.TryGetProperty("lines", out lines) || lines.ValueKind != JsonValueKind.Array || lines.GetArrayLength() == 0)
            return false;
        // A top-level "schrift" overrides bon.schrift, and only "gross" changes the factor. For
        // example, "gross" with cfg.fs "gross" gives 1.12 × 1.1 = 1.232.
        var stil = o.TryGetProperty("schrift", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() ?? "" : "";
        if (stil == "") stil = b.TryGetProperty("schrift", out var sb) && sb.ValueKind == JsonValueKind.String ? sb.GetString() ?? "" : "";
        if (stil == "gross") sk *= 1.12f;
        var fs = b.TryGetProperty("cfg", out var cfg) && cfg.ValueKind == JsonValueKind.Object
                 && cfg.TryGetProperty("fs", out var f) && f.ValueKind == JsonValueKind.String
            ? f.GetString() ?? "" : "";
        if (fs == "klein") sk *= 0.9f;
        else if (fs == "gross") sk *= 1.1f;
        return true;
    }

    // mm steuert die Breite (80 = 576px, sonst 384px) und die Grundgroesse.
    public static Ergebnis Zeichnen(JsonElement linesEl, int mm, float sk)
    {
        int W = mm >= 80 ? 576 : 384;   // Druckbreite in Pixeln
        // For example, a 24 px font at sk 1 becomes 18.72 px on 58 mm paper. Font sizes never drop
        // below 8 px (see F).
        if (mm < 80) sk *= 0.78f;       // 58mm-Papier (384px): bleibt lesbar
        var res = new Ergebnis();

        // Non-object entries are dropped here, so the neighbour checks through Typ skip over them.
        var L = linesEl.EnumerateArray().Where(z => z.ValueKind == JsonValueKind.Object).ToList();

        // Counts only JSON true or the integer 1; the string "1" or the number 2 do not set a
        // flag.
        bool Flag(JsonElement z, string fl) => z.TryGetProperty(fl, out var v)
            && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n == 1));
        List<string> Liste(JsonElement z)
        {
            var outp = new List<string>();
            if (z.TryGetProperty("l", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var x in arr.EnumerateArray())
                {
                    // Non-string entries use their raw JSON text, so the number 5 becomes "5".
                    // Whitespace-only entries are dropped.
                    string v = x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString();
                    if (v.Trim() != "") outp.Add(v);
                }
            return outp;
        }
        // Out-of-range indexes return "", so a line at the start or end sees an empty neighbour
        // type.
        string Typ(int i) => i < 0 || i >= L.Count ? "" : Feld(L[i], "t");

        // Schriften je Pixelhoehe/Fett (sk = Stil x Fontgroesse-Faktor)
        var fonts = new Dictionary<string, Font>();
        var fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
        fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        var b = new Blatt(W);
        bool kopf = false;
        Font F(float px, bool fett = false)
        {
            string key = px + (fett ? "b" : "r");
            if (!fonts.TryGetValue(key, out var f))
                fonts[key] = f = new Font("Arial", MathF.Max(8f, px * sk), fett ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            return f;
        }
        // Adds 2% to the font's line height and rounds up, so rows never overlap.
        int LH(Font f) => (int)Math.Ceiling(f.GetHeight(b.G) * 1.02f);
        float Breite(string s, Font f) => s.Length == 0 ? 0f : b.G.MeasureString(s, f, new PointF(0, 0), fmt).Width;
        void Umbruch(int bedarf)
        {
            // If the needed height would come within 8 px of the 6000 px canvas bottom, the
            // current canvas is cropped into Teile and a fresh one starts at Y = 4.
            if (b.Y + bedarf >= b.Bmp.Height - 8) { res.Teile.Add(b.Fertig()); b = new Blatt(W); }
        }
        // Zeilenumbruch nach Wortbreite
        List<string> Wrap(string s, Font f, float maxW)
        {
            var lines = new List<string>();
            string cur = "";
            foreach (var wort in (s ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var w = wort;
                // Words wider than maxW are cut into pieces. The prefix is shortened until it fits
                // or is one character long, each piece becomes its own line, and the remainder
                // goes on as a normal word.
                while (Breite(w, f) > maxW && w.Length > 1)
                {
                    int n = w.Length - 1;
                    while (n > 1 && Breite(w.Substring(0, n), f) > maxW) n--;
                    if (cur != "") { lines.Add(cur); cur = ""; }
                    lines.Add(w.Substring(0, n));
                    w = w.Substring(n);
                }
                string t = cur == "" ? w : cur + " " + w;
                if (Breite(t, f) <= maxW) cur = t; else { lines.Add(cur); cur = w; }
            }
            // Empty input still yields one empty line, so callers advance Y by one line height.
            if (cur != "" || lines.Count == 0) lines.Add(cur);
            return lines;
        }
        // linksbündiger / zentrierter / rechtsbündiger Textblock
        void TextBlock(string s, Font f, int align = 0, Brush br = null, int x0 = -1, int x1 = -1)
        {
            if (x0 < 0) x0 = b.M;
            if (x1 < 0) x1 = W - b.M;
            foreach (var zl in Wrap(s, f, x1 - x0))
            {
                Umbruch(LH(f));
                // align 0 is left, 1 is centred between x0 and x1, and 2 is right-aligned to x1.
                float x = align == 2 ? (float)(x1 - Breite(zl, f)) : align == 1 ? x0 + (x1 - x0 - Breite(zl, f)) / 2f : (float)x0;
                b.G.DrawString(zl, f, br ?? Brushes.Black, x, b.Y, fmt);
                b.Y += LH(f);
            }
        }
        // Zweispaltige Zeile (Label links, Wert rechts) mit optionalem Einzug
        void Zweispaltig(string l, string r, Font fl, Font fr, int einzug)
        {
            float rw = Breite(r, fr);
            // The left column ends 14 px before the right value. With an empty right value it uses
            // the full width.
            int x0 = b.M + einzug, x1 = W - b.M - (r == "" ? 0 : (int)Math.Ceiling(rw) + 14);
            var li = Wrap(l, fl, x1 - x0);
            int h = Math.Max(LH(fl), LH(fr));
            // Space is requested for all wrapped rows at once, so a two-column entry is not split
            // across canvases.
            Umbruch(h * li.Count);
            for (int i = 0; i < li.Count; i++)
            {
                b.G.DrawString(li[i], fl, Brushes.Black, x0, b.Y + (h - LH(fl)) / 2f, fmt);
                if (i == 0 && r != "") b.G.DrawString(r, fr, Brushes.Black, (float)(W - b.M - rw), b.Y + (h - LH(fr)) / 2f, fmt);
                // Only the first row uses the taller of the two fonts; later rows carry only
                // left-column text.
                b.Y += i == 0 ? h : LH(fl);
            }
        }
        // Rahmen mit dickem Strich um einen Textblock
        void Rahmen(List<(string, Font, int)> inhalt, int rand, int innen = 10)
        {
            int x0 = b.M + rand + innen, x1 = W - b.M - rand - innen, h = 0;
            var zl = new List<(string, Font, int)>();
            foreach (var (s, f, al) in inhalt)
                foreach (var l in Wrap(s, f, x1 - x0))
                { zl.Add((l, f, al)); h += LH(f); }
            // For example, text height 60 with rand 3 and innen 10 gives 60 + 2 × 13 − 4 = 82 px.
            int boxH = h + 2 * (rand + innen) - 4;
            Umbruch(boxH + 16);
            b.Y += 6;
            int y = b.Y;
            // The frame is four filled strips, each rand pixels thick: top, bottom, left and
            // right.
            b.G.FillRectangle(Brushes.Black, b.M, y, W - 2 * b.M, rand);
            b.G.FillRectangle(Brushes.Black, b.M, y + boxH - rand, W - 2 * b.M, rand);
            b.G.FillRectangle(Brushes.Black, b.M, y, rand, boxH);
            b.G.FillRectangle(Brushes.Black, W - b.M - rand, y, rand, boxH);
            int yy = y + rand + innen - 2;
            foreach (var (s, f, al) in zl)
            {
                float x = al == 1 ? x0 + (x1 - x0 - Breite(s, f)) / 2f : x0;
                b.G.DrawString(s, f, Brushes.Black, x, yy, fmt);
                yy += LH(f);
            }
            b.Y = y + boxH + 8;
        }
        // Sektionstitel auf schwarzem Band
        void Band(string s, Font f)
        {
            int h = LH(f) + 12;
            Umbruch(h + 12);
            b.Y += 4;
            b.G.FillRectangle(Brushes.Black, b.M, b.Y, W - 2 * b.M, h);
            // Centred on the full width W rather than between the margins, and drawn in white on
            // the black band.
            b.G.DrawString(s, f, Brushes.White, (W - Breite(s, f)) / 2f, b.Y + 6, fmt);
            b.Y += h + 8;
        }
        // Trennlinie
        void Trennlinie(int dicke, int luft = 8)
        {
            Umbruch(dicke + 2 * luft);
            b.Y += luft;
            b.G.FillRectangle(Brushes.Black, b.M, b.Y, W - 2 * b.M, dicke);
            b.Y += dicke + luft;
        }

        for (int i = 0; i < L.Count; i++)
        {
            var d = L[i];
            var t = Feld(d, "t"); var s = Feld(d, "s"); var r = Feld(d, "r");
            switch (t)
            {
                case "h1":
                    float s1 = 48;
                    while (s1 > 30 && Breite(s, F(s1, true)) > W - 2 * b.M) s1 -= 2;
                    TextBlock(s, F(s1, true), 1); b.Y += 2;
                    break;
                case "sep":
                    string nx = Typ(i + 1), vx = Typ(i - 1);
                    // No rule before a total, before another separator, or at the end of the list.
                    if (nx == "tot" || nx == "sep" || nx == "") break;
                    // The first drawn separator becomes the 3 px header rule. After that, a
                    // separator between items (or after an option) is 1 px and all others are 2
                    // px.
                    if (!kopf) { kopf = true; Trennlinie(3, 8); break; }
                    else if (nx == "item" && (vx == "item" || vx == "opt")) Trennlinie(1, 7);
                    else Trennlinie(2, 9);
                    break;
                case "c":
                    if (Flag(d, "nr"))
                    {
                        // A number line followed by a date line prints both on one row. The i++
                        // consumes the date line.
                        if (Typ(i + 1) == "c" && Flag(L[i + 1], "dt"))   // Nummer li, Datum re
                        { Zweispaltig(s, Feld(L[i + 1], "s"), F(27, true), F(25, false), 0); i++; break; }
                        TextBlock(s, F(27, true), 1);
                    }
                    else if (Flag(d, "foot")) { b.Y += 10; TextBlock(s, F(23), 1); }
                    else TextBlock(s, F(24), 1);
                    break;
                case "cs":
                    if (Flag(d, "uid")) TextBlock(s, F(19), 1);
                    else if (Flag(d, "qrl")) { b.Y += 2; TextBlock(s, F(23), 1); }
                    else if (Flag(d, "nb") || Flag(d, "ft")) TextBlock(s, F(20), 1);
                    else TextBlock(s, F(23), 1);
                    break;
                case "h2":
                    Band(s, F(31, true));
                    break;
                case "b":
                    TextBlock(s, F(25, true));
                    break;
                case "l":
                    TextBlock(s, F(26));
                    break;
                case "note":
                    TextBlock(s, F(24));
                    break;
                case "box":
                    var rec = Liste(d);
                    if (rec.Count == 0) break;
                    var inh = new List<(string, Font, int)>();
                    if (Flag(d, "n"))
                        foreach (var x in rec) inh.Add((x, F(25, true), 0));
                    else if (Flag(d, "pay"))
                        foreach (var x in rec) inh.Add((x, F(x.StartsWith("CHF") ? 34 : 27, true), 1));
                    else
                        for (int j = 0; j < rec.Count; j++)
                            inh.Add((rec[j], F(j == 0 ? 32 : 28, true), 1));
                    Rahmen(inh, Flag(d, "n") ? 2 : 3);
                    break;
                case "warn":
                    var wz = Liste(d);
                    if (wz.Count == 0) break;
                    var wi = new List<(string, Font, int)>();
                    for (int j = 0; j < wz.Count; j++)
                        wi.Add((wz[j], F(j == 0 ? 29 : 23, j == 0), 1));
                    Rahmen(wi, 5);
                    break;
                case "item":
                    b.Y += 2;
                    // The optional quantity "q" precedes the text. Trim removes the leading space
                    // when q is missing.
                    Zweispaltig((Feld(d, "q") + " " + s).Trim(), r, F(28, true), F(28, true), 0);
                    b.Y += 2;
                    break;
                case "opt":
                    Zweispaltig(s, r, F(24), F(24), 26);
                    break;
                case "kv":
                    Zweispaltig(s, r, F(25), F(25), 0);
                    break;
                case "tot":
                    Trennlinie(4, 8);
                    string lt = s, rt = r;
                    // For example, s "Total" with r "CHF 12.50" prints "Total CHF" on the left and
                    // "12.50" on the right.
                    if (rt.StartsWith("CHF ")) { lt = s + " CHF"; rt = rt.Substring(4); }
                    Zweispaltig(lt, rt, F(42, true), F(42, true), 0);
                    b.Y += 2;
                    break;
                case "small":
                    TextBlock(s, F(20), 2);
                    break;
                case "qr":
                    if (s == "") break;
                    // QR druckt der Drucker selbst nach dem bisherigen Abschnitt
                    b.Y += 4;
                    // Closes the current canvas so the printer's QR lands after it. An empty URL
                    // prints nothing.
                    res.Teile.Add(b.Fertig());
                    res.Qrs.Add(s);
                    b = new Blatt(W);
                    break;
                default:
                    // Unknown line types print as plain text when they have any.
                    if (s != "") TextBlock(s, F(24));
                    break;
            }
        }

        // Always adds the last canvas, even when nothing was drawn on it.
        res.Teile.Add(b.Fertig());

        foreach (var f in fonts.Values) f.Dispose();
        fmt.Dispose();
        return res;
    }

    /// <summary>
    /// Weighted luminance (0.299, 0.587, 0.114) below 150 counts as black. Mid grey 128 prints,
    /// while light anti-aliasing edges drop out.
    /// </summary>
    public static bool Schwarz(byte r, byte g, byte b) => (r * 299 + g * 587 + b * 114) / 1000 < 150;

    // GS v 0: Rasterbild in Bloecken zu 128 Zeilen
    private static void Raster(MemoryStream ms, Bitmap bmp)
    {
        // bpz is bytes per row, rounded up to whole bytes; for example, 576 px gives 72.
        int w = bmp.Width, h = bmp.Height, bpz = (w + 7) / 8;
        var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var px = new byte[bd.Stride * h];
        Marshal.Copy(bd.Scan0, px, 0, px.Length);
        int stride = bd.Stride;
        bmp.UnlockBits(bd);
        var zeile = new byte[bpz];
        for (int y0 = 0; y0 < h; y0 += 128)
        {
            int n = Math.Min(128, h - y0);
            // Header: mode 0, width in bytes, and up to 128 rows per block, each as little-endian
            // byte pairs.
            ms.Write(new byte[] { 0x1D, 0x76, 0x30, 0, (byte)(bpz & 255), (byte)(bpz >> 8), (byte)(n & 255), (byte)(n >> 8) });
            for (int y = y0; y < y0 + n; y++)
            {
                Array.Clear(zeile);
                int o = y * stride;
                for (int x = 0; x < w; x++, o += 4)
                    if (Schwarz(px[o + 2], px[o + 1], px[o])) zeile[x >> 3] |= (byte)(0x80 >> (x & 7));
                ms.Write(zeile);
            }
        }
    }

    // QR-Code (Modell 2, Fehlerkorrektur M), zentriert
    private static void Qr(MemoryStream ms, string url, int modul)
    {
        var daten = Encoding.ASCII.GetBytes(url);
        // The 3 extra bytes count the 0x31, 0x50, 0x30 that precede the data.
        int len = daten.Length + 3;
        // Centres the QR. The final write adds a line feed and restores left alignment.
        ms.Write(new byte[] { 0x1B, 0x61, 1 });
        ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 4, 0, 0x31, 0x41, 0x32, 0 });
        ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, (byte)modul });
        ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x45, 0x31 });
        ms.Write(new byte[] { 0x1D, 0x28, 0x6B, (byte)(len & 255), (byte)(len >> 8 & 255), 0x31, 0x50, 0x30 });
        // Non-ASCII characters in the URL become '?' under ASCII encoding.
        ms.Write(daten);
        ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30 });
        ms.Write(new byte[] { 0x0A, 0x1B, 0x61, 0 });
    }

    internal static string Feld(JsonElement z, string k)
    {
        if (!z.TryGetProperty(k, out var v)) return "";
        if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
        // Missing or null values give "". Strings come back unquoted, and other kinds as their
        // JSON text, so 2 becomes "2".
        return v.ValueKind == JsonValueKind.Null ? "" : v.ToString();
    }

    /// <summary>
    /// A drawing canvas with a fixed height of 6000 px and white background. Y is the next free row
    /// and M is the side margin in pixels. After Fertig the canvas is disposed and the Blatt must
    /// not be used again.
    /// </summary>
    private sealed class Blatt
    {
        public readonly int W;
        public Bitmap Bmp;
        public Graphics G;
        public int Y;
        public readonly int M = 6;

        public Blatt(int w)
        {
            W = w;
            Bmp = new Bitmap(w, 6000, PixelFormat.Format32bppArgb);
            G = Graphics.FromImage(Bmp);
            G.Clear(Color.White);
            G.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            G.SmoothingMode = SmoothingMode.None;
            Y = 4;
        }

        public Bitmap Fertig()
        {
            // Crops to Y + 4 rows, clamped between 2 and the canvas height.
            var bs = Bmp.Clone(new Rectangle(0, 0, W, Math.Max(2, Math.Min(Bmp.Height, Y + 4))), PixelFormat.Format32bppArgb);
            G.Dispose();
            Bmp.Dispose();
            return bs;
        }
    }
}
