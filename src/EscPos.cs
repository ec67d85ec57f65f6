/*
 * Turns an order JSON payload into an ESC/POS byte stream for a 48-column thermal receipt printer
 * and sends it to Windows as a RAW spooler job. Build either passes a server-supplied "bon.lines"
 * array to BuildBon or lays out the receipt itself from the order fields. Both paths write
 * commands and CP850-encoded text into a MemoryStream. Each starts with init, Kanji-off and code
 * table 2, and ends with a feed and a partial cut. Shared helpers wrap text, right-align values
 * and encode characters, and RawPrint is the separate last step that takes the finished bytes and
 * a printer name.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BestellCenter;

public static class EscPos
{
    // ───────── Win32 RAW-Druck (winspool) ─────────
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private class DOCINFO
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName = "Bon";
        /// <summary>
        /// A null output file sends the job to the printer's port rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string? pOutputFile = null;
        /// <summary>
        /// "RAW" makes the spooler pass the bytes through unchanged, so the ESC/POS commands reach
        /// the device instead of being rendered by a driver.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType = "RAW";
    }
    /// <summary>
    /// The handle returned here must be released with ClosePrinter, which RawPrint does in its
    /// finally block.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Auto, SetLastError = true)] private static extern bool OpenPrinter(string src, out IntPtr h, IntPtr pd);
    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)] private static extern bool ClosePrinter(IntPtr h);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = CharSet.Auto, SetLastError = true)] private static extern int StartDocPrinter(IntPtr h, int level, DOCINFO di);
    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)] private static extern bool EndDocPrinter(IntPtr h);
    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)] private static extern bool StartPagePrinter(IntPtr h);
    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)] private static extern bool EndPagePrinter(IntPtr h);
    /// <summary>
    /// WritePrinter reads from an unmanaged pointer, which is why RawPrint copies the byte array
    /// into CoTaskMem first.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)] private static extern bool WritePrinter(IntPtr h, IntPtr buf, int count, out int written);

    // ───────── Befehle ─────────
    private static readonly byte[] Init = { 0x1B, 0x40 };          // ESC @
    private static readonly byte[] Cut = { 0x1D, 0x56, 0x01 };     // GS V 1 (Partial Cut)
    // FS . — Kanji-Modus AUS. WICHTIG: viele Thermodrucker stehen nach Kanji-/FS-Funktionen
    // im Chinesisch-Kompatiblen Modus (UTF-8-interpretiert) — dann kommen deutsche Umlaute
    // und "€" als chinesische Zeichen. Deshalb explizit jedes Mal aus.
    private static readonly byte[] KanjiAus = { 0x1C, 0x2E };
    /// <summary>
    /// EncodeCp850 emits bytes that only show correctly while table 2 is selected, so every receipt
    /// sends this before any text.
    /// </summary>
    private static byte[] Codepage(byte n) => new byte[] { 0x1B, 0x74, n }; // ESC t n → 2 = CP850
    private static byte[] Align(byte n) => new byte[] { 0x1B, 0x61, n }; // ESC a n
    private static byte[] Bold(bool on) => new byte[] { 0x1B, 0x45, (byte)(on ? 1 : 0) }; // ESC E n
    /// <summary>
    /// The high nibble sets the width multiplier and the low nibble the height: 0x01 is double
    /// height only, 0x11 is double width and height.
    /// </summary>
    private static byte[] Size(byte n) => new byte[] { 0x1D, 0x21, n }; // GS ! n  (0,16,17=2× gross)
    private static byte[] Feed(byte n) => new byte[] { 0x1B, 0x64, n }; // ESC d n

    /// Baut die komplette ESC/POS-Sequenz eines Bons aus dem Bestell-Payload.
    public static byte[] Build(JsonElement o)
    {
        // This local S shadows the class-level S and returns "" for any non-string value. It also
        // returns "" for a default (Undefined) element, which lets a missing "shop" object fall
        // through to the defaults.
        string S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        // Label links, Wert rechtsbündig auf 48 Zeichen — zu langes Label wird gekürzt
        string Row(string l, string r)
        {
            // Example: a 40-character label with "CHF 12.50" (9) gives 40+9+1=50>48, so the label
            // is cut to 38 and exactly one space remains.
            if (l.Length + r.Length + 1 > 48) l = l.Substring(0, Math.Max(0, 48 - r.Length - 1));
            var sp = 48 - l.Length - r.Length;
            return l + new string(' ', sp < 1 ? 1 : sp) + r;
        }

        // Liefert der Server den Bon als fertige Zeilen-Liste → diese drucken.
        // Fehlt sie: unten der eingebaute Aufbau.
        if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty("bon", out var bon) && bon.ValueKind == JsonValueKind.Object
            && bon.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array && lines.GetArrayLength() > 0)
        {
            // A top-level "schrift" takes precedence over bon.schrift, and only the exact value
            // "gross" switches BuildBon to the double-height base size.
            var schrift = o.TryGetProperty("schrift", out var ss) && ss.ValueKind == JsonValueKind.String ? ss.GetString() ?? "" : "";
            if (schrift == "" && bon.TryGetProperty("schrift", out var ss2) && ss2.ValueKind == JsonValueKind.String) schrift = ss2.GetString() ?? "";
            return BuildBon(lines, schrift == "gross");
        }

        // If "shop" is absent, the default JsonElement makes every S lookup return "", so the name
        // falls back to "Bestellung" and the address lines are skipped.
        var shop = o.TryGetProperty("shop", out var sEl) ? sEl : default;
        var shopName = S(shop, "name"); if (shopName == "") shopName = "Bestellung";

        var m = new MemoryStream();
        void W(byte[] b) => m.Write(b, 0, b.Length);
        void T(string? s) => W(EncodeCp850(s ?? ""));
        void Line(string? s = "") { T(s); T("\n"); }
        void Strich() => Line(new string('-', 48));

        W(Init);
        // FS . = Kanji-Modus explizit AUS (chinesischen Modus verhindern → ä ö ü € ° · ß OK)
        W(KanjiAus);
        W(Codepage(2)); // CP850 (westeuropäisch) — ä ö ü é ë ï ß
        W(Align(1));
        W(Size(0x11)); // doppelt breit+hoch
        W(Bold(true)); Line(shopName); W(Bold(false));
        W(Size(0));

        var addr = S(shop, "street"); var city = S(shop, "city"); var phone = S(shop, "phone");
        if (addr != "") Line(addr);
        if (city != "") Line(city);
        if (phone != "") Line("Tel. " + phone);
        // The shop header is centred; alignment returns to left for the order details.
        W(Align(0));
        Strich();

        // Any mode other than "lieferung", including a missing one, is printed as ABHOLUNG.
        var mode = o.TryGetProperty("mode", out var md) ? md.GetString() : "";
        var modeLabel = mode == "lieferung" ? "LIEFERUNG" : "ABHOLUNG";
        W(Bold(true)); Line(modeLabel); W(Bold(false)); W(Size(0));

        // ToString is used so that a numeric or a string order number both print; a string prints
        // without quotes.
        var no = o.TryGetProperty("no", out var nEl) ? nEl.ToString() : "";
        var created = o.TryGetProperty("created", out var cEl) ? cEl.GetString() ?? "" : "";
        W(Bold(true)); Line("Bestellung #" + no); W(Bold(false));
        if (created != "") Line(created);

        var cname = o.TryGetProperty("name", out var kEl) ? kEl.GetString() ?? "" : "";
        var cphone = o.TryGetProperty("phone", out var k2) ? k2.GetString() ?? "" : "";
        // With only a phone number, the line begins with the "·" separator, because Trim removes
        // only the leading space.
        if (cname != "" || cphone != "") Line((cname + (cphone != "" ? " · " + cphone : "")).Trim());
        // The customer address is printed for deliveries only.
        if (modeLabel == "LIEFERUNG" && o.TryGetProperty("addr", out var ae) && ae.GetString() is { } adr && adr.Length > 0) Line(adr);

        var vpn = o.TryGetProperty("vpn", out var ve) ? ve.GetString() ?? "" : "";
        if (vpn != "") { W(Align(1)); Line(new string('-', 48)); W(Bold(true)); Line("! VPN - KUNDE ANRUFEN !"); W(Bold(false)); Line(vpn); Line(new string('-', 48)); W(Align(0)); }

        var vbRaw = o.TryGetProperty("vb", out var vbEl) ? vbEl.GetString() ?? "" : "";
        string vbLabel = "", vbZeile = "", vbHinweis = "";
        // The date is read from positions 0–9 and the time from 11–15, so a value shaped like
        // yyyy-MM-dd HH:mm yields both parts; anything shorter than 16 characters counts as "as
        // soon as possible".
        if (vbRaw.Length >= 16)
        {
            var vbDatum = vbRaw.Substring(0, 10);
            var vbZeit = vbRaw.Substring(11, 5);
            // Today and tomorrow are compared as yyyy-MM-dd strings from the local clock. Any
            // other date, including a past one, takes the last branch and gets the "NICHT HEUTE!"
            // notice.
            var heute = DateTime.Now.ToString("yyyy-MM-dd");
            var morgen = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
            var tage = new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" };
            var wt = ""; var dm = "";
            // If parsing fails, the weekday and day.month stay empty and the time line still
            // prints, with extra spaces.
            if (DateTime.TryParse(vbDatum, out var vbD)) { wt = tage[(int)vbD.DayOfWeek]; dm = vbD.ToString("dd.MM."); }
            vbLabel = "VORBESTELLUNG";
            if (vbDatum == heute) vbZeile = $"HEUTE {vbZeit} Uhr";
            else if (vbDatum == morgen) { vbZeile = $"MORGEN {wt} {dm} {vbZeit} Uhr"; vbHinweis = "NICHT HEUTE!"; }
            else { vbZeile = $"{wt} {dm} {vbZeit} Uhr"; vbHinweis = "NICHT HEUTE!"; }
        }
        else vbLabel = "SO SCHNELL WIE MÖGLICH";

        // The pre-order block is always printed between '=' rules, either as a scheduled time or
        // as the ASAP label.
        W(Align(1));
        Line(new string('=', 48));
        W(Size(0x01)); W(Bold(true)); Line(vbLabel); W(Bold(false)); W(Size(0));
        if (vbZeile != "") { W(Bold(true)); Line(vbZeile); W(Bold(false)); }
        if (vbHinweis != "") { W(Size(0x01)); W(Bold(true)); Line(vbHinweis); W(Bold(false)); W(Size(0)); }
        Line(new string('=', 48));
        W(Align(0));

        var bestaetigtRaw = o.TryGetProperty("bestaetigt", out var bstEl) ? bstEl.GetString() ?? "" : "";
        // The confirmed time is cut from the same positions as "vb". The wished time shown beside
        // it falls back to the ASAP text when "vb" is too short.
        if (bestaetigtRaw.Length >= 16)
        {
            var bestZeit = bestaetigtRaw.Substring(11, 5);
            var wunschZeit = vbRaw.Length >= 16 ? vbRaw.Substring(11, 5) + " Uhr" : "So schnell wie möglich";
            W(Align(1));
            W(Size(0x01)); W(Bold(true));
            Line($"BESTÄTIGT: {bestZeit} Uhr");
            W(Bold(false)); W(Size(0));
            Line($"(Wunsch: {wunschZeit})");
            Line(new string('=', 48));
            W(Align(0));
        }
        Strich();

        // Sums each item's "aktion_saved" so the totals can show the regular price as subtotal
        // plus these savings.
        decimal aktionSum = 0;
        if (o.TryGetProperty("items", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
        {
            var idx = 0;
            foreach (var it in itemsEl.EnumerateArray())
            {
                // A missing or non-integer "qty" counts as 1.
                var qty = it.TryGetProperty("qty", out var qE) && qE.TryGetInt32(out var q) ? q : 1;
                var name = it.TryGetProperty("name", out var nE) ? nE.GetString() ?? "" : "";
                var variant = it.TryGetProperty("variant", out var vaE) ? vaE.GetString() ?? "" : "";
                // A gift is flagged by JSON true or the number 1 and prints "GRATIS" instead of
                // the line price.
                var gift = it.TryGetProperty("gift", out var gE) && (gE.ValueKind == JsonValueKind.True || (gE.ValueKind == JsonValueKind.Number && gE.GetInt32() == 1));
                var line = it.TryGetProperty("line", out var lE) && lE.TryGetDecimal(out var l) ? l : 0m;
                if (it.TryGetProperty("aktion_saved", out var asE) && asE.TryGetDecimal(out var av)) aktionSum += av;
                // Items are separated by dashes, but none is printed before the first item.
                if (idx++ > 0) Strich();
                W(Bold(true)); Line($"{qty}x {name}{(variant != "" ? $" ({variant})" : "")}"); W(Bold(false));
                if (it.TryGetProperty("opts", out var opts) && opts.ValueKind == JsonValueKind.Array) { W(Bold(true));
                    foreach (var opt in opts.EnumerateArray()) { var s = opt.GetString(); if (s is not { Length: > 0 }) continue;
                        // Options that start with ohne/sans/without/senza as a whole word (any
                        // case) get no "+" marker: "ohne Zwiebeln" prints as "  ohne Zwiebeln",
                        // "Extra Käse" as "  + Extra Käse".
                        var isNeg = System.Text.RegularExpressions.Regex.IsMatch(s, @"^\s*(ohne|sans|without|senza)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        Line((isNeg ? "  " : "  + ") + s); }
                    W(Bold(false)); }
                // An empty label makes Row pad the price to the right edge of the 48 columns.
                W(Bold(true)); Line(Row("", gift ? "GRATIS" : "CHF " + line.ToString("0.00"))); W(Bold(false));
            }
        }
        Strich();
        var subtotal = o.TryGetProperty("subtotal", out var stsE) && stsE.TryGetDecimal(out var stsv) ? stsv : 0m;
        var discount = o.TryGetProperty("discount", out var dE) && dE.TryGetDecimal(out var dv) ? dv : 0m;
        var deliveryFee = o.TryGetProperty("delivery_fee", out var dfE) && dfE.TryGetDecimal(out var dfv) ? dfv : 0m;
        var total = o.TryGetProperty("total", out var tE) && tE.TryGetDecimal(out var tv) ? tv : 0m;
        W(Bold(true));
        // Amounts up to half a cent are treated as zero. Example: subtotal 30.00 with 5.00 of
        // savings prints "Regulärer Preis CHF 35.00" and "Aktions-Rabatt -CHF 5.00".
        if (aktionSum > 0.005m) { Line(Row("Regulärer Preis", "CHF " + (subtotal + aktionSum).ToString("0.00"))); Line(Row("Aktions-Rabatt", "-CHF " + aktionSum.ToString("0.00"))); }
        if (discount > 0.005m) Line(Row("Rabatt", "-CHF " + discount.ToString("0.00")));
        if (deliveryFee > 0.005m) Line(Row("Lieferung", "CHF " + deliveryFee.ToString("0.00")));
        var tip = o.TryGetProperty("tip", out var tpE) && tpE.TryGetDecimal(out var tpv) ? tpv : 0m;
        if (tip > 0.005m) Line(Row("Trinkgeld", "CHF " + tip.ToString("0.00")));
        W(Bold(false));
        var payment = (o.TryGetProperty("payment", out var pEl) ? pEl.GetString() ?? "" : "").ToUpperInvariant();
        if (payment != "") Line($"Zahlung: {payment}");
        // The total is printed at double width and height, where only 24 characters fit on a line.
        W(Size(0x11)); W(Bold(true)); Line($"TOTAL CHF {total:0.00}"); W(Bold(false)); W(Size(0));
        if (o.TryGetProperty("notes", out var nt) && nt.GetString() is { Length: > 0 } notes) { Strich(); Line(notes); }

        W(Align(1)); Line(""); Line($"-- {shopName} --");
        // Four lines are fed so the last printed text passes the cutter before the cut.
        W(Feed(4));
        W(Cut);
        return m.ToArray();
    }

    /// Druckt einen vorgerenderten Bon (lines=[{t,s,r}]: t=Typ, s=Text, r=Wert rechts).
    /// h1/tot=gross, c/cs=zentriert, sep=Trennlinie, box/warn=Hinweisblock,
    /// item/opt/kv=Zeile mit rechtsbündigem Wert, qr=QR-Code, small=rechtsbündig.
    private static byte[] BuildBon(JsonElement lines, bool gross)
    {
        // 1 selects double height. Every line restores this base size, so "gross" affects every
        // line that does not ask for a larger size.
        var baseSize = (byte)(gross ? 1 : 0);
        var ms = new MemoryStream();
        void W(byte[] b) => ms.Write(b, 0, b.Length);
        void T(string? s) => W(EncodeCp850(s ?? ""));

        // Eine Zeile mit Ausrichtung, Schriftstufe und fett drucken
        void Zeile(string l, int align, int stufe, bool fett)
        {
            // Each line sets its own alignment and size, then restores the base size and left
            // alignment, so no formatting state carries over to the next line.
            W(Align((byte)align));
            // stufe: 0 normal · 1 doppelt hoch · 2 doppelt breit+hoch
            W(Size(stufe >= 2 ? (byte)0x11 : (stufe == 1 ? (byte)0x01 : baseSize)));
            if (fett) W(Bold(true));
            T(l); T("\n");
            if (fett) W(Bold(false));
            W(Size(baseSize));
            W(Align(0));
        }
        // Zeilenumbruch ohne Silbentrennung — Einrückung (z.B. "  + ") bleibt erhalten
        void Umbruch(string t, int align, int stufe, bool fett)
        {
            var ein = ""; var rest = t;
            // Leading spaces are kept as an indent. Example: "  + Extra" gives the indent "  ",
            // wraps "+ Extra" to 48-2=46 columns, and puts "  " in front of every resulting line.
            var i = 0; while (i < t.Length && t[i] == ' ') i++;
            if (i > 0) { ein = t.Substring(0, i); rest = t.Substring(i); }
            foreach (var l in Wrap(rest, Math.Max(4, Breite(stufe) - ein.Length))) Zeile(ein + l, align, stufe, fett);
        }
        // GROSS/fett: doppelt breit+hoch, solange es in 24 Zeichen passt, sonst doppelt hoch
        void Gross(string t, int align, bool fett)
        {
            // Example: a 16-character title fits the 24 columns at stufe 2; a 30-character title
            // drops to stufe 1, double height on 48 columns.
            Umbruch(t, align, t.Length <= Breite(2) ? 2 : 1, fett);
        }
        // Betont: fett — doppelt breit+hoch solange es passt, sonst normal
        void Betont(string t, int align)
        {
            // Unlike Gross, a text that is too long falls back to normal size but stays bold.
            Umbruch(t, align, t.Length <= Breite(2) ? 2 : 0, true);
        }
        // Label links, Wert rechtsbündig — bricht das Label um, steht der Wert in der ersten Zeile
        void Paar(string l, string r, int stufe, bool fett, string einzug)
        {
            var breite = Breite(stufe);
            // Without a value, the label is just wrapped left-aligned.
            if (r == "") { Umbruch(l, 0, stufe, fett); return; }
            if (l.Length + 1 + r.Length <= breite) { Zeile(Row(l, r, breite), 0, stufe, fett); return; }
            // The label is wrapped to the width left after the value and one space (at least 8),
            // and only the first line carries the value. Example: width 48 with "CHF 18.50" leaves
            // 38 columns for the label.
            var labS = Wrap(l, Math.Max(8, breite - r.Length - 1));
            for (var k = 0; k < labS.Count; k++)
                Zeile(k == 0 ? Row(labS[0], r, breite) : einzug + labS[k], 0, stufe, fett);
        }
        void Trenner()
        {
            W(Align(0));
            // The rule is always 48 dashes at left alignment, printed at whatever size is current,
            // which is the base size after any Zeile.
            T(new string('-', 48)); T("\n");
        }
        // QR-Code zentriert (Modell 2, Modulgröße 5, Korrektur M)
        void Qr(string url)
        {
            // Encoding.ASCII turns non-ASCII characters into '?', so the QR content should be
            // plain ASCII.
            var d = Encoding.ASCII.GetBytes(url);
            // The GS ( k length counts the three bytes cn, fn and m plus the data, and is sent low
            // byte then high byte. Example: 40 URL bytes give 43, which is sent as 43, 0.
            var store = d.Length + 3;
            W(Align(1));
            W(new byte[] { 0x1d, 0x28, 0x6b, 4, 0, 0x31, 0x41, 0x32, 0 }); // GS ( k Modell 2
            W(new byte[] { 0x1d, 0x28, 0x6b, 3, 0, 0x31, 0x43, 5 });       // Modulgröße
            W(new byte[] { 0x1d, 0x28, 0x6b, 3, 0, 0x31, 0x45, 49 });      // Korrektur M
            W(new byte[] { 0x1d, 0x28, 0x6b, (byte)(store & 0xff), (byte)((store >> 8) & 0xff), 0x31, 0x50, 48 }); // Daten in Speicher
            W(d);
            W(new byte[] { 0x1d, 0x28, 0x6b, 3, 0, 0x31, 0x51, 48 });      // ausdrucken
            W(Align(0));
        }

        W(Init);
        W(KanjiAus);                       // Kanji-Modus OFF (sonst € ° · ä falsch)
        W(Codepage(2));
        W(Size(baseSize));

        foreach (var ln in lines.EnumerateArray())
        {
            // Entries that are not objects are skipped silently.
            if (ln.ValueKind != JsonValueKind.Object) continue;
            // The class-level S converts non-string values with ToString, so a numeric "r" such as
            // 12.5 prints as "12.5".
            var t = S(ln, "t"); var s = S(ln, "s"); var r = S(ln, "r");
            switch (t)
            {
                case "h1": Gross(s, 1, true); break;
                case "c":
                    // "foot" adds an empty line before the centred text.
                    if (Flag(ln, "foot")) T("\n");
                    Umbruch(s, 1, 0, false); break;
                case "cs": Umbruch(s, 1, 0, false); break;
                case "sep": Trenner(); break;
                case "h2": Betont(s, 0); break;
                case "b": Umbruch(s, 0, 0, true); break;
                case "note":
                case "l": Umbruch(s, 0, 0, false); break;
                // A "qr" line without text prints nothing.
                case "qr": if (s != "") Qr(s); break;
                case "box":
                    Trenner();
                    // Every entry of the line's "l" array is emphasised and centred between two
                    // rules.
                    foreach (var x in Liste(ln)) Betont(x, 1);
                    Trenner();
                    break;
                case "warn":
                    Trenner();
                    var ws = Liste(ln);
                    // Only the first warning entry is emphasised; the rest print centred at normal
                    // size.
                    for (var k = 0; k < ws.Count; k++) { if (k == 0) Betont(ws[k], 1); else Umbruch(ws[k], 1, 0, false); }
                    Trenner();
                    break;
                // The quantity and the text form one label, and continuation lines are indented
                // three spaces so they sit under the item name.
                case "item": Paar(S(ln, "q") + " " + s, r, 0, true, "   "); break;
                case "opt": Paar("  " + s, r, 0, false, "    "); break;
                case "kv": Paar(s, r, 0, false, ""); break;
                // Text and value are joined first, so Gross decides between 24 and 48 columns for
                // the combined string.
                case "tot": Gross(s + " " + r, 1, true); break;   // prominent doppelt breit+hoch
                case "small":
                    // Annahme-Zeitstempel lang: am letzten ": " trennen
                    var parts = new List<string>();
                    // A long "small" line is split at its last ": " only when it exceeds 48
                    // characters. The first part keeps the colon and the second drops ": ", and
                    // each piece is right-aligned.
                    var ci = s.LastIndexOf(": ", StringComparison.Ordinal);
                    if (s.Length > 48 && ci > 0) { parts.AddRange(Wrap(s.Substring(0, ci + 1), 48)); parts.AddRange(Wrap(s.Substring(ci + 2), 48)); }
                    else parts.AddRange(Wrap(s, 48));
                    foreach (var pl in parts) Zeile(Row("", pl, 48), 0, 0, false);
                    break;
                // Unknown line types print as plain left-aligned text, and are dropped when they
                // have no text.
                default: if (s != "") Umbruch(s, 0, 0, false); break;
            }
        }
        W(Feed(4));
        W(Cut);
        return ms.ToArray();
    }
    // Breite in Zeichen je Schriftstufe (Zeichen doppelt breit = 24 statt 48)
    private static int Breite(int stufe) => stufe >= 2 ? 24 : 48;

    // Links-Text + rechts-bündiger Wert ohne Zeilenumbruch (auf der Bonbreite)
    private static string Row(string l, string z, int breite = 48)
    {
        // Unlike the local Row in Build, this one never shortens the label. It always keeps at
        // least one space, so an over-long pair runs past the width; Paar checks the fit before
        // using it.
        var sp = breite - l.Length - z.Length;
        return l + new string(' ', sp < 1 ? 1 : sp) + z;
    }
    // JSON-Feld als Text aus einem Zeilen-Block
    private static string S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v2) && v2.ValueKind != JsonValueKind.Null ? v2.ToString() : "");
    /// <summary>
    /// Accepts JSON true or the number 1; it is only called on line objects, which the loop has
    /// already checked.
    /// </summary>
    private static bool Flag(JsonElement e, string k) => e.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) && n == 1));
    /// <summary>
    /// Collects the "l" array of a line; non-string entries are added as their JSON text, and a
    /// missing array yields an empty list.
    /// </summary>
    private static List<string> Liste(JsonElement e)
    {
        var r = new List<string>();
        if (e.TryGetProperty("l", out var l) && l.ValueKind == JsonValueKind.Array)
            foreach (var x in l.EnumerateArray()) r.Add(x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString());
        return r;
    }

    // Text an Wortgrenzen auf w Zeichen umbrechen, überlange Wörter hart trennen
    private static List<string> Wrap(string s, int w)
    {
        var o = new List<string>();
        // Widths below 4 return the input as a single unsplit line.
        if (w < 4) { o.Add(s); return o; }
        var cur = new StringBuilder();
        // An empty separator array splits on whitespace, and removing empty entries collapses runs
        // of spaces into single word breaks.
        foreach (var wd in (s ?? "").Trim().Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries))
        {
            var wt = wd;
            // Words longer than the width are hard-cut. Example: w=10 turns "Spezialpizzateig"
            // into "Spezialpiz" and leaves "zateig" to continue the current line.
            while (wt.Length > w) { if (cur.Length > 0) { o.Add(cur.ToString()); cur.Clear(); } o.Add(wt.Substring(0, w)); wt = wt.Substring(w); }
            if (cur.Length == 0) cur.Append(wt);
            else if (cur.Length + 1 + wt.Length <= w) cur.Append(' ').Append(wt);
            else { o.Add(cur.ToString()); cur.Clear(); cur.Append(wt); }
        }
        if (cur.Length > 0) o.Add(cur.ToString());
        // Empty input still yields one empty line, so the caller prints a line feed for it.
        if (o.Count == 0) o.Add("");
        return o;
    }

    // Unicode → CP850 (für ä ö ü é ë ï ß °; € wird als "E" gedruckt)
    private static byte[] EncodeCp850(string s)
    {
        // The table is rebuilt on each call.
        var map = new Dictionary<char, byte> {
            {'ä',0x84},{'ö',0x94},{'ü',0x81},{'Ä',0x8E},{'Ö',0x99},{'Ü',0x9A},{'ß',0xE1},
            {'é',0x82},{'è',0x8A},{'ê',0x88},{'à',0x85},{'â',0x83},{'ç',0x87},{'î',0x8C},
            {'ô',0x93},{'û',0x96},{'ù',0x97},{'ë',0x89},{'ï',0x8B},
            {'°',0xF8},{'·',0xFA},{'Ø',0x9D},{'ø',0x9B},
            {'À',0xB7},{'Á',0xB5},{'Â',0xB6},{'Ç',0x80},{'È',0xD4},{'É',0x90},{'Ê',0xD2},{'Ë',0xD3},
            {'Î',0xD7},{'Ï',0xD8},{'Ô',0xE2},{'Ù',0xEB},{'Û',0xEA},{'Ú',0xE9},
            {'á',0xA0},{'í',0xA1},{'ó',0xA2},{'ú',0xA3},
            {'€',0x45},{'–',0x2D},{'—',0x2D},{'’',0x27},{'«',0x22},{'»',0x22},
        };
        var outList = new List<byte>(s.Length);
        foreach (var ch in s)
        {
            // Characters below 0x80 pass through as single ASCII bytes, mapped characters take
            // their table byte, and everything else prints as '?'.
            if (ch < 0x80) outList.Add((byte)ch);
            else if (map.TryGetValue(ch, out var b)) outList.Add(b);
            else outList.Add((byte)'?');
        }
        return outList.ToArray();
    }

    /// <summary>
    /// Returns false on any failure instead of throwing. An empty or blank name falls back to the
    /// default printer from PrinterSettings.
    /// </summary>
    public static bool RawPrint(string printerName, byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(printerName)) { try { printerName = new PrinterSettings().PrinterName; } catch { return false; } }
        // Nothing has been allocated yet, so a failed open can return without the cleanup in
        // finally.
        if (!OpenPrinter(printerName, out var h, IntPtr.Zero)) return false;
        var p = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, p, bytes.Length);
            // Early returns here still run finally, which frees the buffer and closes the handle.
            if (StartDocPrinter(h, 1, new DOCINFO()) == 0) return false;
            if (!StartPagePrinter(h)) return false;
            var ok = WritePrinter(h, p, bytes.Length, out _);
            EndPagePrinter(h); EndDocPrinter(h);
            // The result reflects WritePrinter only; the return values of EndPagePrinter and
            // EndDocPrinter are not checked.
            return ok;
        }
        catch { return false; }
        finally { Marshal.FreeCoTaskMem(p); ClosePrinter(h); }
    }
}
