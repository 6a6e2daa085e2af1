/*
 * Immutable records: one holds a step with loaded and total counts, the other counts written
 * files, loaded bytes and deleted files.
 */
namespace Galsanix.Verteilung;

public readonly record struct Fortschritt(string Schritt, long Geladen, long Gesamt);

public sealed record AbgleichErgebnis(int GeschriebeneDateien, long GeladeneBytes, int GeloeschteDateien);
