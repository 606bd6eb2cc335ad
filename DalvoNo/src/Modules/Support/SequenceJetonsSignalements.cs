using System;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Support;

/// <summary>
/// Pure résolution d'ordre pour les signalements : jeton complet serveur, puis jeton scopé « signalements », puis
/// renouvellement contrôlé. À chaque dépôt, l'appelant peut invalider le jeton en échec puis exiger un jeton distinct.
/// </summary>
internal sealed class SequenceJetonsSignalements
{
    private readonly (string? BaseUrl, string? Token) _complet;
    private readonly (string? BaseUrl, string? Token) _signalementsRange;
    private readonly Func<Task<(string? BaseUrl, string? Token)>> _renouveler;
    /// <summary>
    /// _etape is -1 before the first switch, then 0 full, 1 scoped, 2 renewed, and 3 once every
    /// source is used up. Nature reads this same value.
    /// </summary>
    private int _etape = -1;

    private SequenceJetonsSignalements((string? BaseUrl, string? Token) complet, (string? BaseUrl, string? Token) signalementsRange,
        Func<Task<(string? BaseUrl, string? Token)>> renouveler)
    {
        _complet = complet; _signalementsRange = signalementsRange; _renouveler = renouveler;
    }

    /// <summary>Type de jeton actuellement utilisé pour le suivi et les diagnostics.</summary>
    public string Nature => _etape switch
    {
        0 => "complet", 1 => "signalements", 2 => "signalements (renouvelé via licence)", _ => "aucun"
    };
    public string? BaseUrl { get; private set; }
    public string? Token { get; private set; }

    /// <summary>Point de départ : utilise le jeton serveur, puis le jeton scopé s'il est disponible.</summary>
    public static async Task<SequenceJetonsSignalements> DemarrerAsync(
        (string? BaseUrl, string? Token) complet, (string? BaseUrl, string? Token) signalementsRange,
        Func<Task<(string? BaseUrl, string? Token)>> renouveler)
    {
        var seq = new SequenceJetonsSignalements(complet, signalementsRange, renouveler);
        // The first switch moves from -1 to the first source with a non-blank token. If the first
        // two are blank, renewal has already been called once when this returns.
        await seq.BasculerAsync().ConfigureAwait(false);
        return seq;
    }

    /// <summary>Passe au jeton scopé puis au renouvellement. Retourne <c>false</c> s'il n'existe plus de nouveau jeton.</summary>
    public async Task<bool> BasculerAsync()
    {
        var precedent = Token;
        // Resumes after the current step, so each source is tried at most once per sequence. The
        // renewal delegate runs only when step 2 is reached.
        for (int etape = _etape + 1; etape <= 2; etape++)
        {
            var candidat = etape switch
            {
                0 => _complet,
                1 => _signalementsRange,
                _ => await _renouveler().ConfigureAwait(false)
            };
            if (string.IsNullOrWhiteSpace(candidat.Token))
                continue;
            // Les jetons déjà connus ne rejouent pas celui qui vient d'échouer ; le jeton renouvelé est retenu tel quel.
            if (etape < 2 && candidat.Token == precedent)
                continue;

            _etape = etape;
            BaseUrl = candidat.BaseUrl;
            Token = candidat.Token;
            return true;
        }

        // Fin de séquence : invalide l'état pour tout appel accidentel.
        _etape = 3;
        Token = null;
        return false;
    }
}
