/*
 * Checks the raster receipt byte by byte. EscPosBytes must start with ESC @ and FS ., draw the
 * lines before and after the QR element as two GS v 0 raster blocks, and place the printer's own
 * QR commands between those blocks. It must end with a four-line feed and a cut. The Raster helper
 * checks one block and returns the offset after it, so each assertion starts where the previous
 * block ended.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace BestellCenter.Tests;

// Raster-Bon (Bon-Stil "modern"): BonBild.EscPosBytes, gezeichnet mit System.Drawing über libgdiplus.
public class BonBildTests
{
    private const string Url = "https://pizza.example.ch/b/1042";
    /// <summary>
    /// The title line before the QR element and the closing line after it make the QR split the
    /// image into exactly two raster blocks.
    /// </summary>
    private static readonly JsonElement Bestellung = JsonDocument.Parse($$"""
        { "bon": { "lines": [
          { "t": "l", "s": "Pizzeria Sole" },
          { "t": "qr", "s": "{{Url}}" },
          { "t": "c", "s": "Danke!" }
        ] } }
        """).RootElement;

    /// <summary>
    /// Paper width sets the bytes per raster row at eight dots per byte: 80 mm gives 72 bytes (576
    /// dots), and 58 mm gives 48 bytes (384 dots).
    /// </summary>
    [Theory]
    [InlineData(80, 72)]
    [InlineData(58, 48)]
    public void EscPosBytes_zwei_Rasterabschnitte_mit_dem_QR_Code_dazwischen(int mm, int bytesJeZeile)
    {
        var b = BonBild.EscPosBytes(Bestellung, mm);

        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1C, 0x2E }, b.Take(4).ToArray());
        var qrAb = Raster(b, 4, bytesJeZeile);
        // Drucker-QR: zentriert, Modell 2, Modulgrösse, Korrektur M, Daten (Länge + 3), drucken, LF und links.
        var qr = new byte[] { 0x1B, 0x61, 1, 0x1D, 0x28, 0x6B, 4, 0, 0x31, 0x41, 0x32, 0 }
            .Concat(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, (byte)(mm >= 80 ? 6 : 5) })
            .Concat(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x45, 0x31 })
            .Concat(new byte[] { 0x1D, 0x28, 0x6B, (byte)(Url.Length + 3), 0, 0x31, 0x50, 0x30 }).Concat(Encoding.ASCII.GetBytes(Url))
            .Concat(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30, 0x0A, 0x1B, 0x61, 0 }).ToArray();
        Assert.Equal(qr, b.Skip(qrAb).Take(qr.Length).ToArray());
        var endeAb = Raster(b, qrAb + qr.Length, bytesJeZeile);
        Assert.Equal(new byte[] { 0x1B, 0x64, 4, 0x1D, 0x56, 1 }, b.Skip(endeAb).ToArray());
    }

    [Fact]
    public void EscPosBytes_ohne_Zeilen_gibt_null_fuer_den_Text_Rueckfall()
    {
        Assert.Null(BonBild.EscPosBytes(JsonDocument.Parse("""{ "bon": { "lines": [] } }""").RootElement, 80));
    }

    // Ein GS v 0-Abschnitt ab i, mit Schwarz im Bild; gibt die Stelle dahinter zurück.
    private static int Raster(byte[] b, int i, int bytesJeZeile)
    {
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0, (byte)bytesJeZeile, 0 }, b.Skip(i).Take(6).ToArray());
        // The row count sits little-endian in the two bytes after the header. For example, 0x40,
        // 0x00 means 64 rows, so the block carries 64 × bytesJeZeile image bytes.
        var zeilen = b[i + 6] | b[i + 7] << 8;
        Assert.InRange(zeilen, 2, 128);
        var daten = b.AsSpan(i + 8, zeilen * bytesJeZeile);
        Assert.Contains(daten.ToArray(), x => x != 0);
        return i + 8 + daten.Length;
    }
}
