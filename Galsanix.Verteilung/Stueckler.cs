/*
 * Splits a stream into content-defined pieces and names each by its SHA-256. Zerlege keeps a 4 MB
 * window, asks Schnitt for a cut point, yields the piece with its offset, then shifts the rest to
 * the front and refills. Schnitt rolls a Gear hash from 256 KB onward using the fixed table from
 * BaueGear, so equal content gives equal cut points on every run.
 */
using System.Security.Cryptography;

namespace Galsanix.Verteilung;

// Dateien werden inhaltsabhängig in Stücke geteilt (Gear-Hash wie bei FastCDC).
// Iteriert Stueck für Stueck, ohne die ganze Datei zu halten: mindestens 256 KB je Stück,
// bis 1 MB mit der strengen Maske, danach mit der lockeren, höchstens 4 MB.
public static class Stueckler
{
    /// <summary>
    /// Sets bits two apart, starting at bit 63 and going down. 22 bits reach down to bit 21 and 18
    /// bits to bit 29. A position cuts only when every masked bit of h is zero, so the 22-bit mask
    /// cuts more rarely.
    /// </summary>
    private static ulong Maske(int bits)
    {
        var m = 0UL;
        for (var i = 0; i < bits; i++)
            m |= 1UL << (63 - i * 2);
        return m;
    }

    private static readonly ulong MaskeStreng = Maske(22);
    private static readonly ulong MaskeLocker = Maske(18);
    private static readonly ulong[] Gear      = BaueGear();  // SplitMix64, 0x9E3779B97F4A7C15, x*0xBF58476D1CE4E5B9, x*0x94D049BB133111EB

    // (pruefsumme, länge, versatz, inhalt?)
    public static IEnumerable<(string Hash, int Laenge, long Versatz, byte[]? Inhalt)> Zerlege(
        Stream quelle, bool mitInhalt = false)
    {
        var puffer = new byte[4 * 1024 * 1024]; // ein Stück ist höchstens 4 MB groß
        var gefuellt = 0;
        long versatz = 0;
        var eof = false;
        while (true)
        {
            while (!eof && gefuellt < puffer.Length)
            {
                var n = quelle.Read(puffer, gefuellt, puffer.Length - gefuellt);
                if (n == 0) eof = true; else gefuellt += n;
            }
            if (gefuellt == 0) yield break;
            // At end of input, a rest of at most 256 KB becomes one piece. For example, a 300 KB
            // file is scanned from 256 to 300 KB and, without a strict match, is cut at 300 KB.
            var laenge = eof && gefuellt <= 256 * 1024 ? gefuellt : Schnitt(puffer.AsSpan(0, gefuellt));
            var span = puffer.AsSpan(0, laenge);
            yield return (Pruefsumme(span), laenge, versatz, mitInhalt ? span.ToArray() : null);
            versatz += laenge;
            // Moves the unconsumed tail to the start of the buffer so that the next read appends
            // after it.
            System.Buffer.BlockCopy(puffer, laenge, puffer, 0, gefuellt - laenge);
            gefuellt -= laenge;
        }
    }

    private static int Schnitt(ReadOnlySpan<byte> puffer)
    {
        var max = puffer.Length;
        if (max <= 256 * 1024) return max;                  // Rest unter der Mindestgröße bleibt ganz
        var ende = Math.Min(1024 * 1024, max);
        var grenze = Math.Min(4 * 1024 * 1024, max);
        ulong h = 0;
        int i;
        for (i = 256 * 1024; i < ende; i++)
        {
            // Each step doubles h, pushing earlier bytes toward the high masked bits, and adds the
            // table value for the current byte.
            h = (h * 2) + Gear[puffer[i]];
            if ((h & MaskeStreng) == 0) return i + 1;
        }
        for (; i < grenze; i++)
        {
            h = (h * 2) + Gear[puffer[i]];
            if ((h & MaskeLocker) == 0) return i + 1;
        }
        // When no boundary is found, the piece takes the whole window, which is at most 4 MB.
        return grenze;
    }

    public static string Pruefsumme(ReadOnlySpan<byte> daten) => Convert.ToHexStringLower(SHA256.HashData(daten));
    public static string Pruefsumme(Stream daten) => Convert.ToHexStringLower(SHA256.HashData(daten));

    private static ulong[] BaueGear()
    {
        ulong[] tabelle = new ulong[256];
        ulong zustand = 6490107268164362278UL;
        for (var i = 0; i < 256; i++)
        {
            zustand = unchecked(zustand + 0x9E3779B97F4A7C15UL);
            ulong z = zustand;
            z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
            z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
            tabelle[i] = z ^ (z >> 31);
        }
        return tabelle;
    }
}
