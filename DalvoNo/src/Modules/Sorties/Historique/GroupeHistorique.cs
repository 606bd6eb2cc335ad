using System;
using System.Collections.Generic;
using System.Globalization;

namespace DalvoNo.Modules.Sorties.Historique
{
    /// <summary>
    /// Un événement daté de la trace d'une vente : son titre, sa tonalité visuelle, son auteur
    /// et ses détails. Le titre et la tonalité restent modifiables.
    /// </summary>
    public sealed class GroupeHistorique
    {
        public DateTime Date { get; init; }
        public string Titre { get; set; }
        public TonHistorique Ton { get; set; }
        public string Auteur { get; init; }
        public bool AuteurConnu { get; init; }
        public bool Reconstitue { get; init; }

        /// <summary>
        /// The date format is fixed; only the separators and digits depend on the current culture.
        /// </summary>
        public string DateTexte => Date.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
        /// <summary>
        /// With a blank author the separator is dropped, e.g. "05/03/2024 14:30" alone.
        /// </summary>
        public string DateEtAuteur => string.IsNullOrWhiteSpace(Auteur) ? DateTexte : $"{DateTexte} · {Auteur}";
        /// <summary>
        /// Details is created empty and is never null, so ADetails is safe to bind directly.
        /// </summary>
        public bool ADetails => Details.Count > 0;

        public List<DetailHistorique> Details { get; } = new();
    }
}
