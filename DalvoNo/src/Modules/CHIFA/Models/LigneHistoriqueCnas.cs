using Newtonsoft.Json;

namespace DalvoNo.Modules.CHIFA.Models;

/// <summary>
/// Une prise en charge antérieure ouverte à la consultation des droits.
/// </summary>
public sealed class LigneHistoriqueCnas
{
    /// <summary>
    /// Every field arrives as a string, so quantity and dates must be parsed before use.
    /// </summary>
    [JsonProperty("num_enr")]
    public string? NumEnr { get; set; }

    [JsonProperty("qte")]
    public string? Qte { get; set; }

    [JsonProperty("duree")]
    public string? Duree { get; set; }

    [JsonProperty("date_soin")]
    public string? DateSoin { get; set; }

    [JsonProperty("date_fact")]
    public string? DateFact { get; set; }

    [JsonProperty("sp")]
    public string? Sp { get; set; }
}
