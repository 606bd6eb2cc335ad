/*
 * One detail line of a history event: its text and tone.
 */
namespace DalvoNo.Modules.Sorties.Historique
{
    public sealed class DetailHistorique
    {
        public string Texte { get; init; }
        public TonHistorique Ton { get; init; }
    }
}
