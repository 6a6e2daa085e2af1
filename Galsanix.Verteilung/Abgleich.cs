/*
 * Brings a target directory up to the state of a manifest, fetching from an IStueckQuelle only the
 * blocks that no file on disk already holds. AktualisiereAsync reads the stored inventory and
 * measures again any file whose size or time changed. It then maps each block hash to a place
 * where that block is on disk and writes every file that needs changing through SchreibeTeilAsync
 * into a ".teil" file, whose SHA-256 is checked. Only after every part file is written and checked
 * are they renamed and dropped paths deleted, and the new inventory is written last. The
 * duplicate-block cache shares one lock across the parallel fetches, and the finished-index set
 * serves as its own lock.
 */
using System.Text.Json;

namespace Galsanix.Verteilung;

// Bringt ein Zielverzeichnis auf den Stand eines Manifests. Vorhandenes Material
// wird genutzt: ein Block, dessen Prüfsumme bereits bekannt ist, wird nicht geladen.
// Geschrieben wird stückweise in eine Teildatei, die erst nach der Prüfung übernommen wird.
public sealed class Abgleich
{
    private readonly string _ziel;
    private readonly IStueckQuelle _quelle;
    /// <summary>
    /// Upper bound on parallel fetches within one file; files themselves are written one after
    /// another.
    /// </summary>
    private readonly int _gleichzeitig;

    public Abgleich(string ziel, IStueckQuelle quelle, int gleichzeitig = 6)
    {
        // Normalised once, so the prefix test in PfadVon compares two full paths.
        _ziel = Path.GetFullPath(ziel);
        _quelle = quelle;
        _gleichzeitig = gleichzeitig;
    }

    /// <summary>
    /// Converts '/' to the platform separator, resolves the path under the target and throws
    /// InvalidDataException if the result leaves it. With target /srv/app, "../x" resolves to
    /// /srv/x and throws. An empty path resolves to the target itself, which lacks the trailing
    /// separator, so it throws too.
    /// </summary>
    public string PfadVon(string relativ)
    {
        var voll = Path.GetFullPath(Path.Combine(_ziel, relativ.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a sibling such as /srv/app2/x from passing as lying under
        // /srv/app.
        var basis = Path.EndsInDirectorySeparator(_ziel) ? _ziel : _ziel + Path.DirectorySeparatorChar;
        if (!voll.StartsWith(basis, StringComparison.Ordinal))
            throw new InvalidDataException("pfad " + relativ);
        return voll;
    }

    // Der Bestand, den ein früherer Abgleich hinterlassen hat; ohne lesbare Datei null.
    public Verzeichnis? LiesBestand()
    {
        var beschreibung = Path.Combine(_ziel, ".galsanix-bestand.json");
        if (!File.Exists(beschreibung))
            return null;
        try
        {
            return Verzeichnis.Lies(File.ReadAllText(beschreibung));
        }
        catch
        {
            // A broken inventory then matches nothing, so every existing file is measured again.
            return null;
        }
    }

    public async Task<AbgleichErgebnis> AktualisiereAsync(
        Verzeichnis neu, IProgress<Fortschritt>? fortschritt, CancellationToken abbruch)
    {
        // Checked before anything on disk is touched.
        if (neu.Format > 1)
            throw new NotSupportedException("format");
        Directory.CreateDirectory(_ziel);

        var bestand = LiesBestand();
        // ToDictionary throws on a duplicate path in the inventory.
        var vorhanden = bestand?.Dateien.ToDictionary(d => d.Pfad, StringComparer.Ordinal)
                        ?? new Dictionary<string, Datei>(StringComparer.Ordinal);

        // Geprüft wird jede vorhandene Datei, die der bisherige Bestand oder das neue Manifest kennt.
        var vorhandenPfade = new HashSet<string>(vorhanden.Keys, StringComparer.Ordinal);
        foreach (var datei in neu.Dateien) vorhandenPfade.Add(datei.Pfad);
        var vorhandenDatei = new Dictionary<string, Datei>(StringComparer.Ordinal);
        // PfadVon throws here for any escaping path in either list, before any write; ordinal
        // ordering keeps progress reports repeatable.
        var pfade = vorhandenPfade.Where(p => File.Exists(PfadVon(p))).OrderBy(p => p, StringComparer.Ordinal).ToList();
        var n = 0;
        foreach (var pfad in pfade)
        {
            abbruch.ThrowIfCancellationRequested();
            // Reported before each check, so the last report reads Count-1 of Count.
            fortschritt?.Report(new Fortschritt("pruefen", n++, pfade.Count));
            var info = new FileInfo(PfadVon(pfad));
            // Unverändert, wenn Umfang und Zeit dem Bestand gleichen; sonst neu vermessen.
            if (vorhanden.TryGetValue(pfad, out var frueher) && frueher.Groesse == info.Length
                && frueher.Geaendert == info.LastWriteTimeUtc.Ticks)
                vorhandenDatei[pfad] = frueher;
            else
                vorhandenDatei[pfad] = Vermesse(pfad, info);
        }

        // Welche Stücke greifbar sind, und wo.
        var ort = new Dictionary<string, (string Pfad, long Versatz, int Laenge)>(StringComparer.Ordinal);
        // Offsets are running sums of block lengths: blocks of 4096 and 1000 sit at 0 and 4096.
        // TryAdd keeps the first place found for a hash.
        foreach (var (pfad, datei) in vorhandenDatei)
        {
            long versatz = 0;
            foreach (var stueck in datei.Stuecke)
            {
                ort.TryAdd(stueck.Hash, (pfad, versatz, stueck.Laenge));
                versatz += stueck.Laenge;
            }
        }

        // Files that are missing or whose SHA-256 differs; all others are left untouched.
        var zuSchreiben = neu.Dateien.Where(d => !vorhandenDatei.TryGetValue(d.Pfad, out var f)
                                                 || f.Sha256 != d.Sha256).ToList();
        // Keyed by hash, so a block missing from two files adds its length to the total once.
        var fehlend = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var datei in zuSchreiben)
            foreach (var stueck in datei.Stuecke)
                if (!ort.ContainsKey(stueck.Hash))
                    fehlend.TryAdd(stueck.Hash, stueck.Laenge);
        var gesamt = fehlend.Values.Sum(n => (long)n);
        long geladen = 0;
        fortschritt?.Report(new Fortschritt("laden", 0, gesamt));
        void GeladenAnzeigen(int laenge)
        {
            // Interlocked because this is called from the parallel fetches.
            var jetzt = Interlocked.Add(ref geladen, laenge);
            fortschritt?.Report(new Fortschritt("laden", jetzt, gesamt));
        }

        // Ein Stück, das mehrfach fehlt, wird einmal geladen und im Speicher vorgehalten.
        var mehrfach = zuSchreiben.SelectMany(d => d.Stuecke).Where(s => fehlend.ContainsKey(s.Hash))
            .GroupBy(s => s.Hash).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
        // Holds fetched bytes only for hashes in mehrfach; entries stay until the method returns
        // and serve later files too, since ort never learns about freshly written part files.
        var zwischen = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var sperre = new object();

        // If any file fails, the exception leaves this method before any rename, so no target file
        // has been replaced yet.
        foreach (var datei in zuSchreiben)
        {
            abbruch.ThrowIfCancellationRequested();
            await SchreibeTeilAsync(datei, ort, mehrfach, zwischen, sperre, abbruch, GeladenAnzeigen);
        }

        // Schlussphase: benennen und verbrauchte Restbestände entfernen.
        fortschritt?.Report(new Fortschritt("einrichten", 0, 1));
        // The old files stay in place until here, so places recorded in ort remain readable during
        // all writing.
        foreach (var datei in zuSchreiben)
        {
            var ziel = PfadVon(datei.Pfad);
            File.Move(ziel + ".teil", ziel, overwrite: true);
            File.Delete(ziel + ".teil.json");
            // Was ausführbar ist, sagt das Manifest.
            if (datei.Ausfuehrbar)
                File.SetUnixFileMode(ziel, File.GetUnixFileMode(ziel)
                                           | UnixFileMode.UserExecute | UnixFileMode.GroupExecute
                                           | UnixFileMode.OtherExecute);
        }

        int verschwunden = 0;
        var ziele = neu.Dateien.Select(d => d.Pfad).ToHashSet(StringComparer.Ordinal);
        // Only paths the previous inventory listed are deleted; files it never knew survive.
        foreach (var pfad in vorhanden.Keys.Where(p => !ziele.Contains(p)))
        {
            var ziel = PfadVon(pfad);
            if (File.Exists(ziel))
            {
                File.Delete(ziel);
                verschwunden++;
            }
        }

        // Der Stand für den nächsten Abgleich; zuletzt geschrieben.
        var stand = new Verzeichnis
        {
            Format = neu.Format,
            Plattform = neu.Plattform,
            Version = neu.Version,
            Start = neu.Start,
            Erstellt = neu.Erstellt,
            Dateien = neu.Dateien.Select(datei => new Datei
            {
                Pfad = datei.Pfad, Groesse = datei.Groesse, Sha256 = datei.Sha256,
                Ausfuehrbar = datei.Ausfuehrbar, Stuecke = datei.Stuecke,
                Geaendert = new FileInfo(PfadVon(datei.Pfad)).LastWriteTimeUtc.Ticks
            }).ToList()
        };
        // Writing to ".neu" and renaming replaces the inventory in one step; an earlier failure
        // leaves the old one, whose stale times force measuring again.
        var beschreibung = Path.Combine(_ziel, ".galsanix-bestand.json");
        File.WriteAllText(beschreibung + ".neu", stand.AlsJson());
        File.Move(beschreibung + ".neu", beschreibung, overwrite: true);

        // Counts bytes actually fetched; blocks served from the cache or from disk are not
        // included.
        return new AbgleichErgebnis(zuSchreiben.Count, geladen, verschwunden);
    }

    // Einmal je Datei: die Blockgrenzen für die Speicheranweisung, die Gesamtprüfsumme für
    // das Manifest. Zwei Durchgänge über dieselbe Datei.
    private Datei Vermesse(string pfad, FileInfo info)
    {
        // Size and time are taken from the same FileInfo the caller compared, so the stored values
        // match what the next run checks.
        var datei = new Datei
        {
            Pfad = pfad,
            Groesse = info.Length,
            Geaendert = info.LastWriteTimeUtc.Ticks
        };
        using (var teile = File.OpenRead(info.FullName))
        {
            // Offsets from the chunker are discarded; ort recomputes them from lengths.
            foreach (var (hash, laenge, _, _) in Stueckler.Zerlege(teile, false))
                datei.Stuecke.Add(new Stueck { Hash = hash, Laenge = laenge });
        }
        using (var ganz = File.OpenRead(info.FullName))
            datei.Sha256 = Stueckler.Pruefsumme(ganz);
        return datei;
    }

    // Schreibt eine Datei als .teil, an ihre festen Versätze, stückweise und wiederaufnehmbar.
    private async Task SchreibeTeilAsync(Datei datei,
        Dictionary<string, (string Pfad, long Versatz, int Laenge)> ort,
        HashSet<string> mehrfach, Dictionary<string, byte[]> zwischen, object sperre,
        CancellationToken abbruch, Action<int> geladen)
    {
        var ziel = PfadVon(datei.Pfad);
        var teil = ziel + ".teil";
        var standPfad = teil + ".json";
        Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);

        // Fresh state unless a stored one passes the checks below.
        var stand = new TeilStand { Sha256 = datei.Sha256 };
        if (File.Exists(teil) && File.Exists(standPfad))
        {
            try
            {
                var frueher = JsonSerializer.Deserialize<TeilStand>(File.ReadAllText(standPfad),
                    TeilJson.Default.TeilStand);
                // A stored state is trusted only for the same target hash and a part file already
                // at the full size.
                if (frueher != null && frueher.Sha256 == datei.Sha256
                    && new FileInfo(teil).Length == datei.Groesse)
                    stand = frueher;
            }
            catch { /* ein unlesbarer Stand kommt nicht in Betracht */ }
        }
        var fertig = stand.Fertig.ToHashSet();
        // No finished blocks means the part file holds nothing trusted, so it is rebuilt from
        // empty.
        if (fertig.Count == 0 && File.Exists(teil))
            File.Delete(teil);

        using (var heraus = File.OpenHandle(teil, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                   FileShare.None, FileOptions.Asynchronous))
        {
            // Pre-sizing lets blocks land at any offset in any order.
            RandomAccess.SetLength(heraus, datei.Groesse);

            var versaetze = new long[datei.Stuecke.Count];
            long versatz = 0;
            for (var n = 0; n < datei.Stuecke.Count; n++)
            {
                versaetze[n] = versatz;
                versatz += datei.Stuecke[n].Laenge;
            }

            var offen = new List<int>();
            for (var n = 0; n < datei.Stuecke.Count; n++)
            {
                if (fertig.Contains(n))
                    continue;
                var stueck = datei.Stuecke[n];
                if (ort.TryGetValue(stueck.Hash, out var fund))
                {
                    // Greifbar: unmittelbar übernehmen.
                    var block = new byte[stueck.Laenge];
                    // Reads the old target or another file, never the part file, since ort was
                    // built from existing files.
                    using (var von = File.OpenHandle(PfadVon(fund.Pfad), FileMode.Open,
                               FileAccess.Read))
                        RandomAccess.Read(von, block, fund.Versatz);
                    await RandomAccess.WriteAsync(heraus, block, versaetze[n], abbruch);
                    // Local copies reach the state file only at the next checkpoint; with no
                    // remote blocks none is written, and a later run restarts.
                    fertig.Add(n);
                }
                else
                {
                    offen.Add(n);
                }
            }

            var zaehler = 0;
            var optionen = new ParallelOptions { MaxDegreeOfParallelism = _gleichzeitig, CancellationToken = abbruch };
            // Blocks occupy disjoint offsets, so concurrent writes do not overlap; an exception
            // cancels the rest and leaves part and state files for resuming.
            await Parallel.ForEachAsync(offen, optionen, async (n, ct) =>
            {
                var stueck = datei.Stuecke[n];
                byte[]? block;
                // The cache is only filled for hashes in mehrfach, so other blocks always miss
                // here.
                lock (sperre)
                    zwischen.TryGetValue(stueck.Hash, out block);
                var neuGeladen = false;
                if (block == null)
                {
                    block = await _quelle.HoleAsync(stueck.Hash, ct);
                    neuGeladen = true;
                    // Two blocks with the same hash may be fetched at once; only the first one
                    // stored counts as loaded.
                    if (mehrfach.Contains(stueck.Hash))
                        lock (sperre)
                            neuGeladen = zwischen.TryAdd(stueck.Hash, block);
                }
                // Die Länge des Stückes prüfen.
                if (block.Length != stueck.Laenge)
                    throw new InvalidDataException("laenge " + stueck.Hash);
                await RandomAccess.WriteAsync(heraus, block, versaetze[n], ct);
                lock (fertig)
                {
                    fertig.Add(n);
                    // Every sixteenth completion (16, 32, ...) flushes first and then saves the
                    // state, so the state never lists blocks not yet on disk.
                    if (++zaehler % 16 == 0)
                    {
                        RandomAccess.FlushToDisk(heraus);
                        stand.Fertig = fertig.ToList();
                        File.WriteAllText(standPfad, JsonSerializer.Serialize(
                            stand, TeilJson.Default.TeilStand));
                    }
                }
                // For a duplicate fetched twice at once, only the copy stored first is counted.
                if (neuGeladen)
                    geladen(stueck.Laenge);
            });
            // Flushed before the whole-file check reads it back.
            RandomAccess.FlushToDisk(heraus);
        }

        // Nachprüfen: ein Schaden bleibt dem Nutzer nicht verborgen.
        string gesamt;
        using (var ganz = File.OpenRead(teil))
            gesamt = Stueckler.Pruefsumme(ganz);
        if (gesamt != datei.Sha256)
        {
            // Both files go, so the next run starts this file from empty.
            File.Delete(teil);
            File.Delete(standPfad);
            throw new InvalidDataException("pruefsumme " + datei.Pfad);
        }
    }
}

/// <summary>
/// Resumption record kept beside a part file: the target SHA-256 it belongs to and the finished
/// block indices.
/// </summary>
internal sealed class TeilStand
{
    [System.Text.Json.Serialization.JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// Indices into the file's Stuecke list, not byte offsets.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("fertig")]
    public List<int> Fertig { get; set; } = new();
}
