/*
 * Pins the label that LibelleOperationCaisse.Pour picks from operation type, motive, amount,
 * client and sale flags. The motive is checked first, and the sign only decides between labels
 * that share a motive. A cancellation operation replaces the label entirely, while a cancelled
 * operation keeps its own label with a suffix.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

namespace People.Tests;

/// <summary>Opérations de caisse : libellé d'une opération selon son sens et son motif.</summary>
public class TresorieRulesTests
{
    [Fact]
    public void Label_follows_motive_then_sign_and_marks_cancellations()
    {
        Assert.Equal(LibelleOperationCaisse.AlimentationCaisse,
            LibelleOperationCaisse.Pour(TypeOperationCaisse.Entree, MotifOperationCaisse.AlimentationCaisse, 500m, false, false));
        // With the VenteLibre motive, a client and a carrying sale, a Sortie gives CreditAccorde,
        // and the Entree below gives RetourClient.
        Assert.Equal(LibelleOperationCaisse.CreditAccorde,
            LibelleOperationCaisse.Pour(TypeOperationCaisse.Sortie, MotifOperationCaisse.VenteLibre, 300m, avecClient: true, porteeParVente: true));
        Assert.Equal(LibelleOperationCaisse.RetourClient,
            LibelleOperationCaisse.Pour(TypeOperationCaisse.Entree, MotifOperationCaisse.VenteLibre, 300m, avecClient: true, porteeParVente: true));
        // estAnnulation overrides the RetraitCaisse motive and the Sortie type.
        Assert.Equal(LibelleOperationCaisse.Annulation,
            LibelleOperationCaisse.Pour(TypeOperationCaisse.Sortie, MotifOperationCaisse.RetraitCaisse, 50m, false, false, estAnnulation: true));
        // estAnnulee keeps the Encaissement label the entry would have had and appends
        // SuffixeAnnulee.
        Assert.Equal(LibelleOperationCaisse.Encaissement + LibelleOperationCaisse.SuffixeAnnulee,
            LibelleOperationCaisse.Pour(TypeOperationCaisse.Entree, MotifOperationCaisse.VenteLibre, 80m, false, false, estAnnulee: true));
    }
}
