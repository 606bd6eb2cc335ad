using System.Windows.Input;

namespace DalvoNo.Modules.Acceuil
{
    /// <summary>Infos utilisateur affichées sur la page d'accueil.</summary>
    public sealed class UtilisateurInfo
    {
        public string Prenom { get; set; } = string.Empty;
        public string Nom { get; set; } = string.Empty;
        public string? Role { get; set; }
    }

    /// <summary>Alerte calculée au chargement, ouvre directement l'écran concerné au clic.</summary>
    public sealed class AcceuilAlerte
    {
        public string Cle { get; init; } = string.Empty;
        public string Libelle { get; init; } = string.Empty;
        public int Compte { get; init; }
        public AlerteSeverite Severite { get; init; }
        /// <summary>
        /// Set by whoever builds the alert; left null the click has nothing to run.
        /// </summary>
        public ICommand NavigateCommand { get; init; } = null!;

        // Chaîne canonique pour déclencher la couleur via style.
        public string SeveriteCle => Severite.ToString();
    }

    /// <summary>Une vue fréquente. Icon1Path = géométrie brute de l'icône de la vue.</summary>
    public sealed class VueFrequente
    {
        public int Rang { get; init; }
        public string Caption { get; init; } = string.Empty;
        public string Groupe { get; init; } = string.Empty;
        public string Usage { get; init; } = string.Empty;
        /// <summary>
        /// Null when the view has no icon.
        /// </summary>
        public string? Icon1Path { get; init; }
        public ICommand Command { get; init; } = null!;

        public int Ouvertures { get; init; }
        public double Poids { get; init; }
    }
}
