using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DalvoNo.Core.Licensing;

namespace DalvoNo.Infrastructure.Licensing
{
	// Renouvellement automatique de la licence de poste depuis le portail.
	//
	// Principe (fail-safe) :
	//   • en ligne  → le portail renvoie un license.xml frais ; on écrit, on RÉVALIDE, et ce
	//                 n'est que si la licence est acceptée qu'elle remplace l'ancienne.
	//   • hors ligne → la licence en place est conservée.
	//   • poste hors quota → le portail refuse. On met la licence en quarantaine sous un nom
	//                 non chargé par le démarrage.
	//
	// Dégradation non bloquante : tout échec est avalé.
	public static class LicenceRefreshService
	{
		// Délai avant la première tentative : laisse le démarrage finir.
		private static readonly TimeSpan DelaiInitial = TimeSpan.FromMinutes(3);

		// Rythme de rafraîchissement en régime normal.
		private static readonly TimeSpan Intervalle = TimeSpan.FromHours(24);

		// Rythme tant que la licence est verrouillée (PorteLicence fermée).
		private static readonly TimeSpan IntervalleVerrouille = TimeSpan.FromMinutes(15);
		private const string NomQuarantaine = "license.hors-quota.xml";

		// Borne la présentation au démarrage.
		private static readonly TimeSpan DelaiDemarrage = TimeSpan.FromSeconds(10);

		/// <summary>
		/// One shared client for the whole process; its 30-second timeout applies on top of the
		/// 10-second start-up token.
		/// </summary>
		private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
		private static int _demarre;

		private static string BaseUrl
			=> Environment.GetEnvironmentVariable("DALVONO_PORTAL_URL")?.TrimEnd('/')
			   ?? "https://portal.example";

		public static void Demarrer()
		{
			// Garde-fou : la boucle n'est démarrée qu'une fois.
			if (Interlocked.Exchange(ref _demarre, 1) == 1)
				return;
			_ = Task.Run(async () =>
			{
				await Task.Delay(DelaiInitial).ConfigureAwait(false);
				for (;;)
				{
					try { await RafraichirAsync().ConfigureAwait(false); } catch { /* non bloquant */ }
					// The next wait is picked after each attempt, so a locked install retries
					// every 15 minutes and returns to the daily rhythm once unlocked.
					await Task.Delay(PorteLicence.EstOuverte ? Intervalle : IntervalleVerrouille).ConfigureAwait(false);
				}
			});
		}

		// Présentation AVANT le démarrage, pour une installation déjà verrouillée :
		//   1. licence présente mais EXPIRÉE → on la renouvelle ;
		//   2. licence ABSENTE mais mise à l'écart hors quota → on la présente pour la RESTAURER.
		public static async Task RenouvelerAvantDemarrageAsync()
		{
			try
			{
				var chemin = LicenceAPresenter(out var quarantaine);
				if (chemin == null)
					return; // rien à présenter

				using var minuterie = new CancellationTokenSource(DelaiDemarrage);
				var nouvelle = await DemanderRenouvellementAsync(chemin, minuterie.Token).ConfigureAwait(false);
				if (nouvelle == null)
					return; // hors ligne ou refus : on garde la licence en place

				// When only the quarantine was found there is no active path, so the renewed
				// licence goes into baseDir.
				var cible = CheminLicence() ?? Path.Combine(AppContext.BaseDirectory, "license.xml");
				string? ancienne = null;
				try
				{
					if (File.Exists(cible))
						ancienne = File.ReadAllText(cible);
				}
				catch { /* licence potentiellement absente */ }

				// The new file is written before revalidation because RevaliderAsync reads from
				// disk; the old content was saved beforehand so it can be rolled back.
				if (!await AppliquerAsync(cible, nouvelle).ConfigureAwait(false))
				{
					// Licence refusée : retour en arrière.
					try
					{
						// With no previous file, deleting restores the "absent" state rather than
						// leaving a rejected licence in place.
						if (ancienne != null)
							File.WriteAllText(cible, ancienne, Encoding.Unicode);
						else
							File.Delete(cible);
					}
					catch { }
					return;
				}

				// Le poste a retrouvé une licence valide : on retire la quarantaine.
				if (quarantaine != null)
				{
					// Both quarantine copies are removed, not just the one presented, so a later
					// start-up does not present a stale copy again.
					foreach (var q in CheminsQuarantaine())
					{
						try { File.Delete(q); } catch { /* quarantaine potentiellement absente */ }
					}
				}
			}
			catch
			{
				// Non bloquant : l'unlock suit son cours ordinaire.
			}
		}

		// Contenu de la licence à présenter, sans toucher au disque :
		//   1. licence active PRÉSENTE mais ARRIVÉE À ÉCHÉANCE → son contenu ;
		//   2. licence active ABSENTE → le contenu de la quarantaine s'il y en a une.
		// Null sinon.
		//
		// `quarantaine` reçoit le chemin de quarantaine présenté, à effacer après une
		// présentation acceptée ; null sinon.
		private static string? LicenceAPresenter(out string? quarantaine)
		{
			quarantaine = null;

			var chemin = CheminLicence();
			if (chemin != null)
			{
				// Licence active : renouvellement si elle est arrivée à échéance.
				string contenu;
				// Read with the default encoding, which detects the UTF-16 byte-order mark written
				// by WriteAllText with Encoding.Unicode.
				try { contenu = File.ReadAllText(chemin); }
				catch { return null; }
				if (string.IsNullOrWhiteSpace(contenu))
					return null;

				var expiration = LireExpiration(contenu);
				// An unreadable expiry gives null and counts as still valid, so only a provably
				// expired licence is presented.
				if (expiration.HasValue && expiration.Value <= DateTime.UtcNow)
					return contenu;
				return null; // licence encore valide
			}

			// Pas de licence active : une licence hors quota en attente de restauration.
			foreach (var q in CheminsQuarantaine())
			{
				try
				{
					if (!File.Exists(q))
						continue;
					var contenu = File.ReadAllText(q);
					if (string.IsNullOrWhiteSpace(contenu))
						continue;
					// Set only on a successful read, so the caller clears quarantine only when
					// that content was actually presented.
					quarantaine = q;
					return contenu;
				}
				catch { /* quarantaine potentiellement absente */ }
			}

			// Ni licence active ni quarantaine.
			return null;
		}

		// Expiration de la licence embarquée. Lue dans le payload base64 ; null si
		// illisible. Cela ne sert qu'à choisir le chemin d'amorçage, jamais à accorder un
		// droit — la validation reste côté portail.
		internal static DateTime? LireExpiration(string licenceXml)
		{
			try
			{
				var deb = licenceXml.IndexOf("<LicenseDataB64>", StringComparison.Ordinal);
				var fin = licenceXml.IndexOf("</LicenseDataB64>", StringComparison.Ordinal);
				if (deb < 0 || fin <= deb)
					return null;
				// Slicing moves past the opening tag; for example, a tag at index 10 makes the
				// payload start at 26.
				deb += "<LicenseDataB64>".Length;
				var json = Convert.FromBase64String(licenceXml[deb..fin].Trim());
				using var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(json));
				// The date is turned into UTC so it can be compared with DateTime.UtcNow; a value
				// without an offset is taken as local time.
				return doc.RootElement.TryGetProperty("ExpirationDate", out var v) && v.TryGetDateTime(out var d)
					? d.ToUniversalTime()
					: null;
			}
			catch
			{
				return null;
			}
		}

		// Demande au portail un license.xml frais pour ce poste. Renvoie null hors ligne,
		// quota atteint, licence invalide ou réponse vide.
		private static async Task<string?> DemanderRenouvellementAsync(string licencePresentee, CancellationToken jeton)
		{
			var corps = JsonSerializer.Serialize(new { licenseXml = licencePresentee });
			using var requete = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/postes/v1/licence/refresh")
			{
				Content = new StringContent(corps, Encoding.UTF8, "application/json"),
			};

			using var reponse = await Http.SendAsync(requete, jeton).ConfigureAwait(false);
			if (!reponse.IsSuccessStatusCode)
				return null; // poste hors quota, licence invalide, erreur serveur

			// A success body that is not JSON throws here; the start-up caller's outer catch
			// treats that as no renewal.
			using var doc = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync().ConfigureAwait(false));
			var xml = doc.RootElement.TryGetProperty("licenseXml", out var v) ? v.GetString() : null;
			return string.IsNullOrWhiteSpace(xml) ? null : xml;
		}

		// Écrit la licence fraîche et ne la conserve QUE si elle est acceptée. Retourne
		// false sur tout rejet.
		private static async Task<bool> AppliquerAsync(string chemin, string licence)
		{
			File.WriteAllText(chemin, licence, Encoding.Unicode);
			if (!await LicenceFeatures.RevaliderAsync().ConfigureAwait(false))
				return false;

			// Copie conforme à la racine stable : sinon une copie périmée y resterait.
			EcrireCopieStable(licence);
			return true;
		}

		private static async Task RafraichirAsync()
		{
			var chemin = CheminLicence();
			if (chemin == null)
				return; // pas de licence : rien à renouveler

			string actuelle;
			try { actuelle = File.ReadAllText(chemin); }
			catch { return; }
			if (string.IsNullOrWhiteSpace(actuelle))
				return;

			using var requete = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/postes/v1/licence/refresh")
			{
				Content = new StringContent(
					JsonSerializer.Serialize(new { licenseXml = actuelle }),
					Encoding.UTF8, "application/json"),
			};

			using var reponse = await Http.SendAsync(requete).ConfigureAwait(false);

			if (!reponse.IsSuccessStatusCode)
			{
				// Seul « poste hors quota » (402, raison poste_hors_quota) met la licence en
				// quarantaine ; toute autre erreur garde la licence intacte.
				if (await EstHorsQuotaAsync(reponse).ConfigureAwait(false))
					MettreEnQuarantaine(chemin, actuelle);
				return;
			}

			string? nouvelle;
			try
			{
				using var doc = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync().ConfigureAwait(false));
				nouvelle = doc.RootElement.TryGetProperty("licenseXml", out var v) ? v.GetString() : null;
			}
			catch
			{
				return;
			}

			// Licence inchangée côté portail → rien à faire.
			if (string.IsNullOrWhiteSpace(nouvelle) || string.Equals(nouvelle, actuelle, StringComparison.Ordinal))
				return;

			File.WriteAllText(chemin, nouvelle, Encoding.Unicode);

			// Licence fraîche refusée : on remet l'ancienne.
			if (!await LicenceFeatures.RevaliderAsync().ConfigureAwait(false))
			{
				// Restoring is best effort; if this write fails the rejected licence stays on
				// disk.
				try { File.WriteAllText(chemin, actuelle, Encoding.Unicode); } catch { }
				return;
			}

			// Copie à la racine d'installation, sans quoi le démarrage pourrait y reprendre
			// une licence périmée.
			EcrireCopieStable(nouvelle);
		}

		// Copie stable de la licence chargée à la racine d'installation — symétrique de
		// IdentiteOfficine.LireLicenceXml().
		private static void EcrireCopieStable(string licence)
		{
			try
			{
				var racine = RacineInstallation();
				if (racine == null)
					return;
				File.WriteAllText(Path.Combine(racine, "license.xml"), licence, Encoding.Unicode);
			}
			catch
			{
				// Non bloquant.
			}
		}

		private static string? RacineInstallation()
		{
			var baseDir = AppContext.BaseDirectory;
			return Directory.GetParent(baseDir.TrimEnd(System.IO.Path.DirectorySeparatorChar))?.FullName;
		}

		// Les deux emplacements de quarantaine, baseDir d'abord, puis la racine d'installation.
		private static IEnumerable<string> CheminsQuarantaine()
		{
			yield return Path.Combine(AppContext.BaseDirectory, NomQuarantaine);
			var racine = RacineInstallation();
			if (racine != null)
				yield return Path.Combine(racine, NomQuarantaine);
		}

		// Quota atteint (poste_hors_quota) ? Seule cette raison justifie la quarantaine.
		private static async Task<bool> EstHorsQuotaAsync(HttpResponseMessage reponse)
		{
			// Both the 402 status and the body's reason are needed; a 402 with any other reason
			// leaves the licence alone.
			if (reponse.StatusCode != System.Net.HttpStatusCode.PaymentRequired)
				return false;
			try
			{
				using var doc = JsonDocument.Parse(await reponse.Content.ReadAsStringAsync().ConfigureAwait(false));
				return doc.RootElement.TryGetProperty("raison", out var v) && v.GetString() == "poste_hors_quota";
			}
			catch
			{
				return false;
			}
		}

		// Met la licence hors quota à l'écart, sous un nom que le démarrage ne charge pas,
		// puis la retire de son emplacement et de la racine d'installation.
		private static void MettreEnQuarantaine(string chemin, string contenu)
		{
			foreach (var emplacement in CheminsQuarantaine())
			{
				// The copies are written before deleting the active licence, so a failure in
				// between never loses the only copy.
				try { File.WriteAllText(emplacement, contenu, Encoding.Unicode); } catch { }
			}
			try { File.Delete(chemin); } catch { }
			try
			{
				var racine = RacineInstallation();
				if (racine != null)
					File.Delete(Path.Combine(racine, "license.xml"));
			}
			catch { }
		}

		// Emplacement de la licence ACTIVE à mettre à jour : baseDir d'abord, puis le
		// répertoire courant (poste de dev).
		private static string? CheminLicence()
		{
			var baseDir = Path.Combine(AppContext.BaseDirectory, "license.xml");
			if (File.Exists(baseDir))
				return baseDir;
			// A relative path resolves against the current directory, which can differ from
			// baseDir.
			if (!File.Exists("license.xml"))
				return null;
			return Path.GetFullPath("license.xml");
		}
	}
}
