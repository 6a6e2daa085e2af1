/*
 * Data model of the update directory JSON: platform, version, start entry and files, each with
 * SHA-256, size and its piece list. Lies and AlsJson read and write it through the VerteilungJson
 * context.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galsanix.Verteilung;

// Was unter update/<plattform>.json liegt.
public sealed class Verzeichnis
{
    [JsonPropertyName("format")] public int Format { get; set; } = 1;
    [JsonPropertyName("plattform")] public string Plattform { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("start")] public string Start { get; set; } = "";
    [JsonPropertyName("erstellt")] public DateTime Erstellt { get; set; }
    [JsonPropertyName("dateien")] public List<Datei> Dateien { get; set; } = new();

    /// <summary>
    /// Returns null when the JSON is the literal null, and throws JsonException on malformed input.
    /// </summary>
    public static Verzeichnis? Lies(string json) => JsonSerializer.Deserialize(json, VerteilungJson.Default.Verzeichnis);
    public string AlsJson() => JsonSerializer.Serialize(this, VerteilungJson.Default.Verzeichnis);
}

public sealed class Datei
{
    [JsonPropertyName("pfad")] public string Pfad { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("groesse")] public long Groesse { get; set; }
    [JsonPropertyName("ausfuehrbar")] public bool Ausfuehrbar { get; set; }
    [JsonPropertyName("geaendert")] public long? Geaendert { get; set; }
    [JsonPropertyName("stuecke")] public List<Stueck> Stuecke { get; set; } = new();
}

public sealed class Stueck
{
    /// <summary>
    /// Holds the hash and length of one piece, as Zerlege yields them. The keys are short because
    /// they repeat for every piece, and an int is enough because a piece is at most 4 MB.
    /// </summary>
    [JsonPropertyName("h")] public string Hash { get; set; } = "";
    [JsonPropertyName("n")] public int Laenge { get; set; }
}

public sealed class Versionsstand
{
    [JsonPropertyName("client")] public string Client { get; set; } = "";
    [JsonPropertyName("starter")] public string Starter { get; set; } = "";
}
