using Npgsql;

namespace DalvoNo.Modules.Core;

/// <summary>
/// Reconnaît les refus posés par la base elle-même (déclencheurs : <c>RAISE EXCEPTION … USING CONSTRAINT =
/// '&lt;code&gt;'</c>) : entrée clôturée, vente bloquée, facture fournisseur déjà enregistrée. Le code du refus
/// est celui que le portail connaît (<c>entree_cloturee</c>, <c>vente_bloquee</c>, <c>facture_en_double</c>) ;
/// le message est le texte du serveur.
/// </summary>
public static class RefusServeur
{
    public const string EntreeCloturee = "entree_cloturee";
    public const string VenteBloquee = "vente_bloquee";
    public const string FactureEnDouble = "facture_en_double";

    public static bool EstEntreeCloturee(Exception ex, out string message) => Est(ex, EntreeCloturee, out message);

    public static bool EstVenteBloquee(Exception ex, out string message) => Est(ex, VenteBloquee, out message);

    public static bool EstFactureEnDouble(Exception ex, out string message) => Est(ex, FactureEnDouble, out message);

    private static bool Est(Exception? ex, string code, out string message)
    {
        message = string.Empty;
        // EF Core enveloppe l'erreur du fournisseur (DbUpdateException) : toute la chaîne est parcourue.
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is PostgresException pg && string.Equals(pg.ConstraintName, code, StringComparison.OrdinalIgnoreCase))
            {
                message = string.IsNullOrWhiteSpace(pg.MessageText) ? pg.Message : pg.MessageText;
                return true;
            }
        }
        return false;
    }
}
