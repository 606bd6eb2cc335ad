/*
 * Maps a JSON payload, a header plus its detail_journal lines, through Newtonsoft, and
 * PorteUnPaiement tells whether any line has a positive amount.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DalvoNo.Modules.CHIFA.Models;

public sealed class JournalPaiement
{
    [JsonProperty("centre_ps")] public string? CentrePs { get; set; }
    [JsonProperty("officine")] public string? Officine { get; set; }
    [JsonProperty("num_bord")] public string? NumBord { get; set; }
    [JsonProperty("detail_journal")] public List<LigneJournalPaiement>? DetailJournal { get; set; } = new();
    /// <summary>
    /// True when some line has a non-blank NumFact and MontPs plus MontMaj above 0, with nulls
    /// counted as 0: MontPs null and MontMaj 150 give 150, so true; a null or empty list gives
    /// false.
    /// </summary>
    [JsonIgnore] public bool PorteUnPaiement => DetailJournal?.Any(l => !string.IsNullOrWhiteSpace(l.NumFact) && (l.MontPs ?? 0) + (l.MontMaj ?? 0) > 0) == true;
}

public sealed class LigneJournalPaiement
{
	[JsonProperty("num_assure")] public string? NumAssure { get; set; }
		[JsonProperty("num_fact")] public string? NumFact { get; set; }
		[JsonProperty("date_fact")] public string? DateFact { get; set; }
		[JsonProperty("mont_maj")] public decimal? MontMaj { get; set; }
		[JsonProperty("mont_as")] public decimal? MontAs { get; set; }
		[JsonProperty("mont_mut")] public decimal? MontMut { get; set; }
		[JsonProperty("mont_ps")] public decimal? MontPs { get; set; }
	}
