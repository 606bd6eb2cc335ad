using System.IO;
using DalvoNo.Core.Licensing;

namespace DalvoNo.Infrastructure.Licensing
{
	// Identité d'officine courante, dérivée de la licence chargée.
	public static class IdentiteOfficine
	{
		// HardwareId (ID-xxxx-xxxx-....) de la licence CHARGÉE.
		// Lu depuis <LicenseDataB64> du fichier, SANS contacter le portail.
		// Null si pas de licence ou payload illisible.
		public static string? ReferencePoste()
		{
			// The cache is not locked, so two first callers may both read the file; both store the
			// same value, so the race only costs one extra read.
			if (_lu)
				return _referencePoste;
			try
			{
				_referencePoste = ExtraireHardwareId(LireLicenceXml());
			}
			catch
			{
				// Licence illisible : null.
			}
			finally
			{
				// Mémoïsé après la première tentative, qu'elle réussisse ou non.
				_lu = true;
			}
			return _referencePoste;
		}

		// Le HardwareId est en clair dans le JSON du payload.
		private static string? ExtraireHardwareId(string? xml)
		{
			if (string.IsNullOrWhiteSpace(xml))
				return null;

			// Non-greedy and Singleline, so the match takes only the first payload even when it
			// spans several lines.
			var mBlob = System.Text.RegularExpressions.Regex.Match(xml, "<LicenseDataB64>(.*?)</LicenseDataB64>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
			if (!mBlob.Success)
				return null;

			// Throws on bad base64 or bad JSON; the catch in ReferencePoste turns that into null,
			// and it is cached as null for the rest of the process.
			using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(mBlob.Groups[1].Value.Trim())));
			return doc.RootElement.TryGetProperty("HardwareId", out var hw) ? hw.GetString()?.Trim() : null;
		}

		// license.xml dans le baseDir, puis dans le répertoire parent (racine d'installation
		// quand AppContext.BaseDirectory = {exe}\service\).
		private static string? LireLicenceXml()
		{
			var baseDir = AppContext.BaseDirectory;
			// Trimming the trailing separator matters: GetParent on "dir\service\" would return
			// "dir\service" itself, not the install root.
			var parent = Directory.GetParent(baseDir.TrimEnd(System.IO.Path.DirectorySeparatorChar))?.FullName ?? baseDir;
			foreach (var chemin in new[] { Path.Combine(baseDir, "license.xml"), Path.Combine(parent, "license.xml") })
			{
				try
				{
					// The file is read as UTF-16, the encoding every writer of license.xml in
					// LicenceRefreshService uses.
					if (File.Exists(chemin))
						return File.ReadAllText(chemin, System.Text.Encoding.Unicode);
				}
				catch
				{
					// Non critique : tenter le chemin suivant.
				}
			}
			return null;
		}

		/// <summary>
		/// Both fields are set only once per process, so a licence renewed later is not reflected
		/// here until restart.
		/// </summary>
		private static string? _referencePoste;
		private static bool _lu;
	}
}
