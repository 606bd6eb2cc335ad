using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses
{
    /// <summary>
    /// Les choix proposés à la saisie d'une opération de caisse : alimentation, retrait,
    /// ou annulation d'une opération existante.
    /// </summary>
    public sealed class ChoixSaisieCaisse
    {
        public static readonly ChoixSaisieCaisse Alimentation = new ChoixSaisieCaisse("Alimentation caisse", TypeOperationCaisse.Entree, false);
        public static readonly ChoixSaisieCaisse Retrait = new ChoixSaisieCaisse("Retrait de caisse", TypeOperationCaisse.Sortie, false);
        /// <summary>
        /// The cancellation choice carries the Entree type; PourType never returns it, so it can
        /// only be chosen explicitly.
        /// </summary>
        public static readonly ChoixSaisieCaisse Annulation = new ChoixSaisieCaisse("Annuler opération caisse", TypeOperationCaisse.Entree, true);

        private ChoixSaisieCaisse(string libelle, TypeOperationCaisse type, bool estAnnulation)
        {
            Libelle = libelle;
            Type = type;
            EstAnnulation = estAnnulation;
        }

        public string Libelle { get; }

        public TypeOperationCaisse Type { get; }

        public bool EstAnnulation { get; }

        /// <summary>Le choix de saisie correspondant à un type d'opération.</summary>
        public static ChoixSaisieCaisse PourType(TypeOperationCaisse type)
        {
            // Every type other than Sortie maps to a cash-in.
            if (type != TypeOperationCaisse.Sortie)
                return Alimentation;
            return Retrait;
        }

        public override string ToString() => Libelle;
    }
}
