using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvoNo.Portal.Contracts.Agent;

public partial record AgentRequest
{
    /// <summary>
    /// <see cref="PayloadJson"/> lu comme élément JSON ; <c>Undefined</c> quand la charge est vide.
    /// Calculé, jamais transmis.
    /// </summary>
    [JsonIgnore]
    public JsonElement Params
    {
        get
        {
            if (string.IsNullOrWhiteSpace(PayloadJson)) return default;
            using var doc = JsonDocument.Parse(PayloadJson);
            return doc.RootElement.Clone();
        }
    }
}

public static class AgentParamsExtensions
{
    /// <summary>
    /// La charge typée lue avec <see cref="WireJson.Options"/>, ou <c>default</c> quand elle est
    /// absente ou <c>null</c>.
    /// </summary>
    public static T? GetPropertyOrDefault<T>(this JsonElement element)
        => element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? default
            : element.Deserialize<T>(WireJson.Options);
}
