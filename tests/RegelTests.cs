/*
 * Checks the rules the update logic relies on: path containment in Abgleich.PfadVon, resuming a
 * half-written file, retrying a damaged chunk, and Stueckler's chunk sizes and realignment. Each
 * test that needs files builds its own Spielstand and disposes it at the end.
 */
using System.Text;
using Galsanix.Verteilung;

namespace Galsanix.Tests;

// Die Regeln, auf denen die Aufgaben ruhen.
public sealed class RegelTests
{
    [Fact]
    public void PfadVon_weist_Pfade_ausserhalb_des_Ziels_ab()
    {
        var abgleich = new Abgleich("/tmp/ziel", new ServerQuelle());
        Assert.Equal("/tmp/ziel/daten/a.bin", abgleich.PfadVon("daten/a.bin"));
        // "../ziel2/a.bin" resolves to /tmp/ziel2/a.bin, whose text starts with /tmp/ziel, while
        // "" and "daten/.." resolve to the target folder itself; all four must be rejected.
        foreach (var pfad in new[] { "../a.bin", "../ziel2/a.bin", "", "daten/.." })
            Assert.Throws<InvalidDataException>(() => abgleich.PfadVon(pfad));
    }

    [Fact]
    public async Task Unterbrochene_Datei_wird_aus_Teil_und_Stand_fortgesetzt()
    {
        using var stand = new Spielstand();
        var quelle = new ServerQuelle(stand.Server);
        var liste = await quelle.HoleVerzeichnisAsync("windows", default);
        var gross = liste.Dateien.Single(d => d.Pfad == "daten/gross.bin");
        var teil = Path.Combine(stand.Ziel, "daten", "gross.bin.teil");
        Directory.CreateDirectory(Path.GetDirectoryName(teil)!);
        var inhalt = File.ReadAllBytes(Path.Combine(stand.Spiel, "daten", "gross.bin"));
        var erstes = gross.Stuecke[0].Laenge;
        // Fakes an interrupted download: the real first chunk followed by zeros up to full length,
        // with a record marking chunk 0 as done for this checksum.
        File.WriteAllBytes(teil, inhalt[..erstes].Concat(new byte[inhalt.Length - erstes]).ToArray());
        File.WriteAllText(teil + ".json", $$"""{"sha256":"{{gross.Sha256}}","fertig":[0]}""");

        var ergebnis = await new Abgleich(stand.Ziel, quelle).AktualisiereAsync(liste, null, default);
        // Everything is downloaded except that first chunk, so bytes loaded equal all file sizes
        // minus its length.
        Assert.Equal(liste.Dateien.Sum(d => d.Groesse) - erstes, ergebnis.GeladeneBytes);
        Assert.Equal(inhalt, File.ReadAllBytes(Path.Combine(stand.Ziel, "daten", "gross.bin")));
        Assert.False(File.Exists(teil) || File.Exists(teil + ".json"));
    }

    [Fact]
    public async Task ServerQuelle_holt_ein_beschaedigtes_Stueck_noch_einmal()
    {
        using var stand = new Spielstand();
        // "Hallo" is the whole five-byte liesmich.txt, so its checksum is also the name of its
        // only chunk.
        var hash = Stueckler.Pruefsumme(Encoding.UTF8.GetBytes("Hallo"));
        var stueck = Path.Combine(stand.Ausgabe, ServerQuelle.StueckPfad(hash));
        var gepackt = File.ReadAllBytes(stueck);
        File.WriteAllText(stueck, "kaputt");
        var vorher = Console.Out;
        // Nach der ersten Anfrage liegt das Stück wieder heil da.
        Console.SetOut(new Mitschrift(hash, () => File.WriteAllBytes(stueck, gepackt)));
        try
        {
            Assert.Equal("Hallo", Encoding.UTF8.GetString(await new ServerQuelle(stand.Server).HoleAsync(hash, default)));
        }
        finally
        {
            Console.SetOut(vorher);
        }
    }

    /// <summary>
    /// Lines written through WriteLine(string) are not stored, only matched against suche.
    /// </summary>
    private sealed class Mitschrift(string suche, Action bei) : StringWriter
    {
        public override void WriteLine(string? zeile)
        {
            if (zeile?.Contains(suche) == true) bei();
        }
    }

    [Fact]
    public void Stueckler_schneidet_zwischen_256_KB_und_4_MB_und_findet_nach_Einschub_zurueck()
    {
        // 12 << 20 = 12 MiB of seeded random bytes, enough for several chunks; only the last chunk
        // may be shorter than 256 KiB.
        var daten = Spielstand.Zufall(12 << 20, 4);
        var stuecke = Stueckler.Zerlege(new MemoryStream(daten)).ToList();
        Assert.Equal(daten.Length, stuecke.Sum(s => s.Laenge));
        Assert.All(stuecke.SkipLast(1), s => Assert.InRange(s.Laenge, 256 * 1024, 4 * 1024 * 1024));

        var verschoben = Stueckler.Zerlege(new MemoryStream(Spielstand.Zufall(1000, 5).Concat(daten).ToArray())).ToList();
        // After 1000 prepended bytes only the first chunk may differ; every later hash, and their
        // count, must match.
        Assert.Equal(stuecke.Skip(1).Select(s => s.Hash), verschoben.Skip(1).Select(s => s.Hash));
        Assert.Empty(Stueckler.Zerlege(new MemoryStream()));
    }
}
