using System.Text.Json.Serialization;

namespace Galsanix.Verteilung
{
    [JsonSerializable(typeof(Verzeichnis))]
    internal partial class VerteilungJson : JsonSerializerContext
    {
    }
}
