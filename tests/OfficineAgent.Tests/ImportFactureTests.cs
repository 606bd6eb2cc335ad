/*
 * Checks supplier-entry totals: the UG_Qte bonus of 2 on 12 units gives 2 free units, and 12 − 2
 * plus the discounted line's 5 gives 15 billed.
 */
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Handlers;

namespace OfficineAgent.Tests;

public class ImportFactureTests
{
    [Fact]
    public void Les_totaux_d_une_entree_enregistree_retirent_les_unites_gratuites()
    {
        var entree = new EntreeFournisseurSet();
        entree.LigneEntrees.Add(new LigneEntreeSet { Qte = 12, TypeBonus = TypeBonus.UG_Qte, ValeurBonus = 2 });
        entree.LigneEntrees.Add(new LigneEntreeSet { Qte = 5, TypeBonus = TypeBonus.Remise_Pourcent, ValeurBonus = 10 });

        var totaux = ImportFactureMobile.Totaux(entree);

        Assert.Equal(2m, totaux.QteUg);
        Assert.Equal(15m, totaux.QteFacturee);
        Assert.Equal("BL", ImportFactureMobile.TypePiece(TypeEntree.BL));
    }
}
