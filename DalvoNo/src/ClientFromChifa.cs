/*
 * Defines the shapes that System.Text.Json maps card-read data onto, each property bound to a
 * fixed camel-case JSON key by attribute. ClientFromChifa is the top-level record: it holds
 * identity and coverage fields, nests itself for dependents, and carries lists of prescriptions
 * and deliveries. DelivrancesPuce carries the delivery list for one NSS on its own, using the same
 * JSON keys and flag defaults as the matching ClientFromChifa members.
 */
using DalvoNo.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;

public class ClientFromChifa
{
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("typeCarte")]
    public string TypeCarte { get; set; }

    [JsonPropertyName("nss")]
    public string NSS { get; set; }

    [JsonPropertyName("rang")]
    public string Rang { get; set; }

    [JsonPropertyName("nom")]
    public string Nom { get; set; }

    [JsonPropertyName("prenom")]
    public string Prenom { get; set; }

    /// <summary>
    /// Dates here and in the nested types stay as raw strings; nothing in these classes parses
    /// them.
    /// </summary>
    [JsonPropertyName("dateNaissance")]
    public string DateNaissance { get; set; }

    [JsonPropertyName("adresse")]
    public string Adresse { get; set; }

    [JsonPropertyName("dateFinDroits")]
    public string DateFinDroits { get; set; }

    [JsonPropertyName("taux")]
    public decimal Taux { get; set; }

    [JsonPropertyName("centre")]
    public string Centre { get; set; }

    [JsonPropertyName("isTiersPayant")]
    public bool IsTiersPayant { get; set; }

    [JsonPropertyName("numSerie")]
    public string NumSerie { get; set; }

    [JsonPropertyName("traitements")]
    public IEnumerable<ClientTraitementSet> Traitements { get; set; }

    /// <summary>
    /// The JSON key is ayantDroits while the property is AyantsDroits; the element type is
    /// ClientFromChifa itself, so each dependent can carry the same fields, including further
    /// nested lists.
    /// </summary>
    [JsonPropertyName("ayantDroits")]
    public IEnumerable<ClientFromChifa> AyantsDroits { get; set; }
    [JsonPropertyName("ordonnances")]
    public IEnumerable<OrdonnanceCarte> Ordonnances { get; set; }

    [JsonPropertyName("delivrancesCarte")]
    public IEnumerable<DelivranceCarte> DelivrancesCarte { get; set; }

    /// <summary>
    /// Initializers give the value kept when the key is absent from the JSON: both flags here start
    /// false, while DelivrancesCarteComplete starts true.
    /// </summary>
    [JsonPropertyName("delivrancesCarteV2")]
    public bool DelivrancesCarteV2 { get; set; } = false;

    [JsonPropertyName("delivrancesCarteLues")]
    public bool DelivrancesCarteLues { get; set; } = false;

    [JsonPropertyName("delivrancesCarteComplete")]
    public bool DelivrancesCarteComplete { get; set; } = true;
}

public class DelivrancesPuce {
    [JsonPropertyName("nss")]
    public string NSS { get; set; }

    [JsonPropertyName("delivrancesCarte")]
    public List<DelivranceCarte> DelivrancesCarte { get; set; }

    [JsonPropertyName("delivrancesCarteV2")]
    public bool DelivrancesCarteV2 { get; set; } = false;

    [JsonPropertyName("delivrancesCarteComplete")]
    public bool DelivrancesCarteComplete { get; set; } = true;

}
public class DelivranceCarte {
    [JsonPropertyName("rang")]
    public string Rang { get; set; }

    /// <summary>
    /// Unlike Rang and the decimal fields, these strings are annotated nullable, marking them as
    /// possibly absent in the payload.
    /// </summary>
    [JsonPropertyName("numEnr")]
    public string? NumEnr { get; set; }

    [JsonPropertyName("qte")]
    public decimal Qte { get; set; }

    [JsonPropertyName("duree")]
    public decimal Duree { get; set; }

    [JsonPropertyName("posologie")]
    public string? Posologie { get; set; }

    [JsonPropertyName("ppa")]
    public decimal Ppa { get; set; }

    [JsonPropertyName("dateDeliv")]
    public string? DateDeliv { get; set; }

    [JsonPropertyName("datePresc")]
    public string? DatePresc { get; set; }

    [JsonPropertyName("numFacture")]
    public string? NumFacture { get; set; }

    [JsonPropertyName("codePs")]
    public string? CodePs { get; set; }
}
public class OrdonnanceCarte
{
    [JsonPropertyName("rang")]
    public string? Rang { get; set; }

    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonPropertyName("numFacture")]
    public string? NumFacture { get; set; }
}
