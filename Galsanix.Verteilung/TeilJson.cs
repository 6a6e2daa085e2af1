using System.Text.Json.Serialization;

namespace Galsanix.Verteilung
{
    [JsonSerializable(typeof(TeilStand))]
    internal partial class TeilJson : JsonSerializerContext
    {
    }
}
