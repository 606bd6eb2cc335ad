using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Core.Base;

internal static class RefusCleEtrangere
{
	private const string CodeViolationCleEtrangere = "23503";

	/// <summary>
	/// Recherche le nom de la table qui référence l'entité lors d'une violation de clé étrangère.
	/// Retourne une chaîne vide si la table n'est pas connue, et null si aucune violation n'est trouvée.
	/// </summary>
	internal static string? TableQuiReference(Exception ex)
	{
		// Walks the whole InnerException chain, because the provider error carrying SqlState is
		// often wrapped inside another exception.
		for (Exception? exception = ex; exception != null; exception = exception.InnerException)
		{
			if (exception.Data["SqlState"] as string != CodeViolationCleEtrangere)
				continue;

			string? nomTable = exception.Data["TableName"] as string;
			if (!string.IsNullOrWhiteSpace(nomTable))
				return nomTable;

			// A violation with no table name returns empty, not null, so callers can still tell it
			// was a foreign-key refusal.
			return string.Empty;
		}

		return null;
	}
}
