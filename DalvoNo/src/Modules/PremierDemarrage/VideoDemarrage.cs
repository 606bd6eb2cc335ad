using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using DalvoNo.Setup;

namespace DalvoNo.Modules.PremierDemarrage;

/// <summary>
/// La vidéo de premier démarrage : son adresse vient d'un fichier publié sur le dépôt de mises
/// à jour. Le poste garde une copie de ce fichier pour l'afficher hors ligne et ne le redemande
/// qu'avec son ETag. Sans réseau ni copie, on renvoie une recherche YouTube.
/// </summary>
public static class VideoDemarrage
{
	public const string TitreParDefaut = "Commencer à utiliser DalvoNo";
	public const string ConfigUrlParDefaut = "https://update.example/assets/premier-demarrage.json";

	/// <summary>
	/// A cached answer is reused for six hours before the published file is asked for again.
	/// </summary>
	private static readonly TimeSpan Fraicheur = TimeSpan.FromHours(6);
	private static readonly TimeSpan Delai = TimeSpan.FromSeconds(6);
	/// <summary>
	/// The six-second timeout applies to every request on this shared client, so a slow server
	/// never holds up the first launch for long.
	/// </summary>
	private static readonly HttpClient Http = new() { Timeout = Delai };

	private static VideoDemarrageInfo? _enMemoire;
	private static DateTime _luLe = DateTime.MinValue;

	private static string DossierCache => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvoNo");
	private static string CheminCache => Path.Combine(DossierCache, "premier-demarrage.json");

	/// <summary>
	/// Une recherche YouTube sur le titre donné, ou sur le titre par défaut s'il est vide.
	/// </summary>
	public static string RechercheYouTube(string? titre) =>
		"https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(titre) ? TitreParDefaut : titre.Trim());

	/// <summary>
	/// Order of precedence is the workstation setting, then the in-memory copy, then the published
	/// file, then the local copy, then a search.
	/// </summary>
	public static async Task<VideoDemarrageInfo> ResoudreAsync(CancellationToken ct = default)
	{
		// Une adresse notée dans les réglages de ce poste passe avant tout.
		if (Surcharge() is { } surchargee)
			return surchargee;

		// Only a downloaded answer is kept in memory, so a fallback to the local copy or search is
		// retried on the next call.
		if (_enMemoire is not null && DateTime.UtcNow - _luLe < Fraicheur)
			return _enMemoire;

		var (cacheJson, cacheEtag) = LireCache();
		var duCache = Interpreter(cacheJson, SourceVideo.Cache);

		// The ETag is sent only when the local copy parses, otherwise a 304 would point back to an
		// unusable file.
		var publiee = await TelechargerAsync(cacheEtag, aUneCopie: duCache is not null, ct).ConfigureAwait(false);
		var resultat = publiee ?? duCache ?? new VideoDemarrageInfo(TitreParDefaut, RechercheYouTube(TitreParDefaut), SourceVideo.Recherche);

		// A 304 also lands here, because the local copy it reread is labelled as published.
		if (publiee is not null)
		{
			_enMemoire = publiee;
			_luLe = DateTime.UtcNow;
		}
		return resultat;
	}

	/// <summary>
	/// Le lien noté dans les réglages de ce poste. Rien de noté, ou un lien illisible, et on
	/// s'en remet à ce qui est publié.
	/// </summary>
	private static VideoDemarrageInfo? Surcharge()
	{
		try
		{
			// Any failure while loading settings counts as no override rather than stopping
			// resolution.
			var url = SettingsService.Load()?.PremierDemarrageVideoUrl?.Trim();
			return EstUrlAcceptable(url) ? new VideoDemarrageInfo(TitreParDefaut, url!, SourceVideo.Poste) : null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// L'adresse du fichier publié : celle des réglages de ce poste si elle est valable, sinon
	/// celle par défaut.
	/// </summary>
	private static string ConfigUrl()
	{
		try
		{
			var perso = SettingsService.Load()?.PremierDemarrageConfigUrl?.Trim();
			if (EstUrlAcceptable(perso))
				return perso!;
		}
		catch { }
		return ConfigUrlParDefaut;
	}

	/// <returns>La vidéo trouvée, ou null si rien de joignable ou de lisible n'a répondu.</returns>
	private static async Task<VideoDemarrageInfo?> TelechargerAsync(string? etagConnu, bool aUneCopie, CancellationToken ct)
	{
		try
		{
			using var requete = new HttpRequestMessage(HttpMethod.Get, ConfigUrl());
			// Le dépôt répond 304 quand la copie locale est encore la bonne : on la relit alors.
			if (aUneCopie && !string.IsNullOrEmpty(etagConnu) && EntityTagHeaderValue.TryParse(etagConnu, out var tag))
				requete.Headers.IfNoneMatch.Add(tag);

			using var reponse = await Http.SendAsync(requete, ct).ConfigureAwait(false);

			// On 304 the local file is read again instead of using the earlier parse, and it is
			// relabelled as published.
			if ((int)reponse.StatusCode == 304)
				return Interpreter(LireCache().Json, SourceVideo.Publiee);

			if (!reponse.IsSuccessStatusCode)
				return null;

			var json = await reponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
			var publiee = Interpreter(json, SourceVideo.Publiee);
			if (publiee is null)
				return null;

			// The file is cached only after it parses, so a broken download never replaces a good
			// local copy.
			EcrireCache(json, reponse.Headers.ETag?.ToString());
			return publiee;
		}
		catch
		{
			// Pas de réseau, un délai dépassé, un fichier mal formé : pas de vidéo publiée, et
			// l'appelant se débrouillera avec ce qu'il a déjà sous la main.
			return null;
		}
	}

	/// <summary>
	/// Le contenu du fichier, celui qu'on vient de télécharger aussi bien que la copie locale :
	/// un objet avec une « url » http(s) et un « titre » facultatif.
	/// </summary>
	internal static VideoDemarrageInfo? Interpreter(string? json, SourceVideo source)
	{
		if (string.IsNullOrWhiteSpace(json))
			return null;

		try
		{
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Object)
				return null;

			var url = Texte(doc.RootElement, "url");
			if (!EstUrlAcceptable(url))
				return null;

			var titre = Texte(doc.RootElement, "titre");
			// A missing or blank title falls back to the default, while a missing or non-http(s)
			// url rejects the whole file.
			return new VideoDemarrageInfo(string.IsNullOrWhiteSpace(titre) ? TitreParDefaut : titre!.Trim(), url!, source);
		}
		catch
		{
			return null;
		}
	}

	private static string? Texte(JsonElement racine, string nom) =>
		racine.TryGetProperty(nom, out var valeur) && valeur.ValueKind == JsonValueKind.String ? valeur.GetString()?.Trim() : null;

	/// <summary>
	/// Only absolute http or https addresses pass, so file paths and other schemes are refused.
	/// </summary>
	internal static bool EstUrlAcceptable(string? url) =>
		!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
		&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

	private static (string? Json, string? ETag) LireCache()
	{
		try
		{
			if (!File.Exists(CheminCache))
				return (null, null);
			// The ETag sits in a sibling file, and a missing ETag file still lets the JSON be used
			// offline.
			var etag = File.Exists(CheminCache + ".etag") ? File.ReadAllText(CheminCache + ".etag") : null;
			return (File.ReadAllText(CheminCache), etag);
		}
		catch
		{
			return (null, null);
		}
	}

	private static void EcrireCache(string json, string? etag)
	{
		try
		{
			Directory.CreateDirectory(DossierCache);
			File.WriteAllText(CheminCache, json);
			// An empty ETag leaves any older ETag file in place next to the new JSON.
			if (!string.IsNullOrEmpty(etag))
				File.WriteAllText(CheminCache + ".etag", etag);
		}
		catch { /* un cache qui ne s'écrit pas n'empêche pas d'afficher la vidéo */ }
	}
}
