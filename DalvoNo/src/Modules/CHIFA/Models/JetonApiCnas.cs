/*
 * Maps the accessToken and refreshToken JSON keys through Newtonsoft; a key absent from the
 * payload leaves its property null.
 */
using Newtonsoft.Json;

namespace DalvoNo.Modules.CHIFA.Models;

public sealed class JetonApiCnas
{
    [JsonProperty("accessToken")]
    public string? AccessToken { get; set; }

    [JsonProperty("refreshToken")]
    public string? RefreshToken { get; set; }
}
