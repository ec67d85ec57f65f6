/*
 * Checks the text receipt built by EscPos.Build by decoding its bytes with code page 850 and
 * searching the text. One test feeds a full order without bon lines and expects the built-in
 * layout: header, pre-order notice, items, totals and payment. The other test feeds bon lines and
 * expects word wrap, a QR store command and a larger base font.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace BestellCenter.Tests;

// Text-Bon (Bon-Stil "text", und Rückfall des Raster-Bons): EscPos.Build.
public class EscPosTests
{
    private static readonly Encoding Cp850;
    static EscPosTests()
    {
        // Code page 850 is not built into .NET without the CodePagesEncodingProvider, so
        // GetEncoding(850) would throw before this registration.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Cp850 = Encoding.GetEncoding(850);
    }

    private static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    [Fact]
    public void Build_ohne_bon_lines_druckt_den_eingebauten_Aufbau()
    {
        // The pre-order time is tomorrow relative to the clock at test time, so the receipt must
        // print MORGEN with the weekday and NICHT HEUTE!
        var morgen = DateTime.Now.AddDays(1);
        var o = Json($$"""
        {
          "shop": { "name": "Pizzeria Sole", "street": "Hauptstrasse 1", "city": "8000 Zürich", "phone": "044 123 45 67" },
          "mode": "lieferung", "no": 1042, "created": "13.12.2026 18:05",
          "name": "Anna Muster", "phone": "079 111 22 33", "addr": "Seeweg 5, 8001 Zürich",
          "vb": "{{morgen:yyyy-MM-dd}}T19:30",
          "items": [
            { "qty": 2, "name": "Margherita", "variant": "gross", "opts": ["extra Käse", "ohne Zwiebeln"], "line": 30.00, "aktion_saved": 5.00 },
            { "qty": 1, "name": "Tiramisu", "line": 6.50 }
          ],
          "subtotal": 36.50, "discount": 2.00, "delivery_fee": 4.00, "tip": 1.50,
          "payment": "twint", "notes": "Bitte läuten", "total": 40.00
        }
        """);

        var b = EscPos.Build(o);

        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1C, 0x2E, 0x1B, 0x74, 2 }, b.Take(7).ToArray());
        Assert.Equal(new byte[] { 0x1B, 0x64, 4, 0x1D, 0x56, 1 }, b.TakeLast(6).ToArray());
        var txt = Cp850.GetString(b);
        Assert.Contains("LIEFERUNG\n", txt);
        Assert.Contains("Bestellung #1042\n", txt);
        Assert.Contains("Anna Muster · 079 111 22 33\n", txt);
        Assert.Contains("Seeweg 5, 8001 Zürich\n", txt);
        Assert.Contains("VORBESTELLUNG\n", txt);
        // The index follows DayOfWeek, which starts at Sunday = 0.
        var tage = new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" };
        Assert.Contains($"MORGEN {tage[(int)morgen.DayOfWeek]} {morgen:dd.MM.} 19:30 Uhr\n", txt);
        Assert.Contains("NICHT HEUTE!\n", txt);
        Assert.Contains("2x Margherita (gross)\n", txt);
        Assert.Contains("  + extra Käse\n", txt);
        // Options starting with ohne are expected on their own indented line without the plus
        // sign.
        Assert.Contains("\n  ohne Zwiebeln\n", txt);
        Assert.DoesNotContain("+ ohne", txt);
        // Each totals row is padded to 48 columns, with the label on the left and the amount on
        // the right: 15 + 24 + 9 for this row. The regular price 41.50 is the subtotal 36.50 plus
        // the 5.00 action saving.
        Assert.Contains("Regulärer Preis" + new string(' ', 24) + "CHF 41.50\n", txt);
        Assert.Contains("Aktions-Rabatt" + new string(' ', 25) + "-CHF 5.00\n", txt);
        Assert.Contains("Rabatt" + new string(' ', 33) + "-CHF 2.00\n", txt);
        Assert.Contains("Lieferung" + new string(' ', 31) + "CHF 4.00\n", txt);
        Assert.Contains("Trinkgeld" + new string(' ', 31) + "CHF 1.50\n", txt);
        Assert.Contains("Zahlung: TWINT\n", txt);
        // The order's total 40.00 matches 36.50 − 2.00 + 4.00 + 1.50.
        Assert.Contains("TOTAL CHF 40.00\n", txt);
        Assert.Contains("Bitte läuten\n", txt);
    }

    [Fact]
    public void Build_mit_bon_lines_bricht_um_schreibt_QR_und_Schriftgroesse()
    {
        var url = "https://pizza.example.ch/b/1042";
        var o = Json($$"""
        {
          "schrift": "gross",
          "bon": { "lines": [
            { "t": "item", "q": "2x", "s": "Pizza Quattro Stagioni mit extra scharfer Salami", "r": "CHF 38.00" },
            { "t": "qr", "s": "{{url}}" }
          ] }
        }
        """);

        var b = EscPos.Build(o);

        // ESC @, FS ., ESC t 2, dann GS ! 1 als Grundgrösse für "gross".
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1C, 0x2E, 0x1B, 0x74, 2, 0x1D, 0x21, 1 }, b.Take(10).ToArray());
        var txt = Cp850.GetString(b);
        // Item rows keep 48 columns even with the large font: quantity plus name take 35, then
        // four spaces, then the price's 9. The rest of the name wraps to a line indented three
        // spaces, under the name.
        Assert.Contains("2x Pizza Quattro Stagioni mit extra" + new string(' ', 4) + "CHF 38.00\n", txt);
        Assert.Contains("   scharfer Salami\n", txt);
        var store = new byte[] { 0x1D, 0x28, 0x6B, (byte)(url.Length + 3), 0, 0x31, 0x50, 0x30 }.Concat(Encoding.ASCII.GetBytes(url)).ToArray();
        // CP850 hat ein Zeichen je Byte: die Bytefolge steht so auch im Text.
        Assert.Contains(Cp850.GetString(store), txt);
    }
}
