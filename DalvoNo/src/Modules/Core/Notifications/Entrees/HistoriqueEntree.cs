using DalvoNo.Modules.Core.Dtos.Entrees;

namespace DalvoNo.Modules.Core.Notifications.Entrees
{
    /// <summary>
    /// Historique de MODIFICATION ET DE CRÉATION d'une entrée de stock : tout l'en-tête et chaque
    /// ligne, avant/après.
    /// </summary>
    public sealed class DossierEntree
    {
        /// <summary>Clé d'une ligne au sein du dossier : sa nature et son Id en base.</summary>
        private readonly Dictionary<(NatureLigne Nature, int Id), MouvementLigne> _lignes = new();

        /// <summary>
        /// At creation the start and last-event times are the same; Debut never changes afterwards.
        /// </summary>
        public DossierEntree(int entreeId, DateTime maintenant)
        {
            EntreeId = entreeId;
            Debut = Dernier = maintenant;
        }

        public int EntreeId { get; }

        /// <summary>Première prise en charge — le point de départ du titre.</summary>
        public DateTime Debut { get; }

        /// <summary>Date du dernier événement pris en compte.</summary>
        public DateTime Dernier { get; private set; }

        /// <summary>L'en-tête a été créé.</summary>
        public bool Cree { get; private set; }

        /// <summary>L'en-tête a été supprimé.</summary>
        public bool Supprime { get; private set; }

        /// <summary>Type concret observé (première valeur non nulle).</summary>
        public Type? TypeEntete { get; private set; }

        /// <summary>En-tête AVANT le premier changement : l'état d'origine du bon.</summary>
        public Dictionary<string, object?>? EnteteAvant { get; private set; }

        /// <summary>En-tête APRÈS le dernier changement : l'état courant du bon.</summary>
        public Dictionary<string, object?>? EnteteApres { get; private set; }

        /// <summary>Mouvements de ligne, pour affichage.</summary>
        public IEnumerable<MouvementLigne> Lignes => _lignes.Values;

        /// <summary>
        /// Dernier only moves forward, so an event that arrives late with an older time does not
        /// move it back.
        /// </summary>
        private void Toucher(DateTime maintenant)
        {
            if (maintenant > Dernier)
                Dernier = maintenant;
        }

        public void EnteteAjoutee(Type type, Dictionary<string, object?> apres, DateTime maintenant)
        {
            Toucher(maintenant);
            // A creation always overwrites the type, unlike the other events, which keep the first
            // non-null value seen.
            TypeEntete = type;
            Cree = true;
            EnteteApres = apres;
        }

        public void EnteteModifiee(Type type, Dictionary<string, object?> avant, Dictionary<string, object?> apres, DateTime maintenant)
        {
            Toucher(maintenant);
            TypeEntete ??= type;

            // Un bon créé n'a pas d'« avant » ; sinon on garde celui du premier changement.
            if (!Cree)
                EnteteAvant ??= avant;

            // Apres always takes the latest state, while Avant keeps the first one, so the history
            // shows the net change from start to end.
            EnteteApres = apres;
        }

        public void EnteteSupprimee(Type type, Dictionary<string, object?>? avant, DateTime maintenant)
        {
            Toucher(maintenant);
            TypeEntete ??= type;
            Supprime = true;

            // A deletion without an "avant" uses the last "après" that was seen. For a document
            // created and then deleted, this is its state after creation.
            EnteteAvant ??= avant ?? EnteteApres;
        }

        public void LigneAjoutee(NatureLigne nature, int id, Dictionary<string, object?> apres, DateTime maintenant)
        {
            Toucher(maintenant);
            // An addition replaces any earlier movement for the same key, including one marked as
            // deleted.
            _lignes[(nature, id)] = new MouvementLigne
            {
                Nature = nature,
                Id     = id,
                Ajoutee = true,
                Apres  = apres,
            };
        }

        public void LigneModifiee(NatureLigne nature, int id, Dictionary<string, object?> avant, Dictionary<string, object?> apres, DateTime maintenant)
        {
            Toucher(maintenant);

            if (_lignes.TryGetValue((nature, id), out var mouvement))
            {
                // After a line is deleted, later edits to it are ignored so that the removal is
                // not turned back into a modification.
                if (mouvement.Supprimee)
                    return; // une ligne supprimée n'est plus modifiée

                // A line added in this record keeps a null Avant, so it still shows as an addition
                // with its final values.
                if (!mouvement.Ajoutee)
                    mouvement.Avant ??= avant;

                mouvement.Apres = apres;
            }
            else
            {
                // The first edit on a line with no earlier movement records both states; later
                // edits update only Apres.
                _lignes[(nature, id)] = new MouvementLigne
                {
                    Nature = nature,
                    Id     = id,
                    Avant  = avant,
                    Apres  = apres,
                };
            }
        }

        public void LigneSupprimee(NatureLigne nature, int id, Dictionary<string, object?>? avant, DateTime maintenant)
        {
            Toucher(maintenant);

            if (_lignes.TryGetValue((nature, id), out var mouvement))
            {
                // A line added and then removed within the same record leaves nothing in the
                // history.
                if (mouvement.Ajoutee)
                {
                    // Ajoutée puis supprimée : aucun mouvement à retenir.
                    _lignes.Remove((nature, id));
                    return;
                }

                // Avant keeps the state from before the first edit. If none was stored, it takes
                // the given state or the last known Apres.
                mouvement.Avant    ??= avant ?? mouvement.Apres;
                mouvement.Apres    = null;
                mouvement.Supprimee = true;
            }
            else
            {
                _lignes[(nature, id)] = new MouvementLigne
                {
                    Nature  = nature,
                    Id      = id,
                    Supprimee = true,
                    Avant   = avant,
                };
            }
        }
    }

    /// <summary>Mouvement d'une ligne : créée, supprimée ou modifiée, avant et après.</summary>
    public sealed class MouvementLigne
    {
        public NatureLigne Nature { get; init; }
        public int         Id     { get; init; }
        public bool        Ajoutee   { get; set; }
        public bool        Supprimee { get; set; }
        public Dictionary<string, object?>? Avant { get; set; }
        public Dictionary<string, object?>? Apres { get; set; }
    }
}
