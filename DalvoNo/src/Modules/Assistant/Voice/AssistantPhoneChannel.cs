namespace DalvoNo.Modules.Assistant.Voice;

/// <summary>
/// Le tuyau des réponses du canal téléphone : l'assistant y publie chaque réponse du poste, les
/// <c>/resultat</c> y attendent la leur. La séquence croissante distingue une nouvelle réponse de
/// l'absence de réponse — sans elle, le téléphone ne saurait pas s'il doit encore attendre.
/// </summary>
public sealed class AssistantPhoneChannel
{
    private readonly object _verrou = new();
    private string _texte = string.Empty;
    /// <summary>
    /// Only ever increases between resets. A reader compares against the last value it saw.
    /// </summary>
    private long _sequence;

    /// <summary>
    /// Publie une réponse ; la séquence croît, ce qui réveille le téléphone qui attend juste après.
    /// </summary>
    public void PublierReponse(string texte)
    {
        lock (_verrou)
        {
            // A null answer is stored as empty, so readers never receive null.
            _texte = texte ?? string.Empty;
            _sequence++;
        }
    }
    /// <summary>
    /// The caller passes the last sequence it saw. For example, at sequence 3, apres = 2 returns
    /// ready with the text, and apres = 3 returns not ready.
    /// </summary>
    public Etat Consulter(long apres)
    {
        lock (_verrou)
            return _sequence > apres
                ? new Etat(true, _sequence, _texte)
                : new Etat(false, _sequence, string.Empty);
    }
    public long Sequence
    {
        get { lock (_verrou) return _sequence; }
    }

    /// <summary>
    /// Remet le tuyau à zéro : chaque ouverture du canal repart d'une page vierge, pour qu'une
    /// réponse d'une session passée ne soit jamais lue par la suivante.
    /// </summary>
    public void Reinitialiser()
    {
        lock (_verrou)
        {
            _texte = string.Empty;
            // Back to 0, so a reader holding an older, higher value stays not ready until the
            // sequence passes it again.
            _sequence = 0;
        }
    }

    public sealed record Etat(bool Prete, long Sequence, string Texte);
}
