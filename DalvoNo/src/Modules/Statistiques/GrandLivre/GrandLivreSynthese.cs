using System;
using System.Collections.Generic;
using System.Linq;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.GrandLivre;

/// <summary>
/// Synthese en langage clair de la balance. Aucune requete ici : tous les chiffres sortent
/// de la balance deja chargee.
/// Politique des alertes — on ne signale QUE ce qui merite l'attention, sens SCF :
/// compte 700 à l'écart de tout achat ; achats supérieurs aux ventes ;
/// TVA collectée supérieure au taux le plus élevé ; caisse (53) créditrice.
/// Le plafond de collecte utile retenu ici est 19,5 %.
/// </summary>
public static class GrandLivreSynthese
{
    /// <summary>Part des achats dans les ventes (en %) au-delà de laquelle on signale.</summary>
    public const double AchatsSurVentesEleve = 120d;

    /// <summary>Seuil de bon sens du taux maximal de TVA collectée du secteur.</summary>
    public const double TauxCollecteMaximal = 19.5;

    /// <summary>En deçà de ce nombre de jours, les comparaisons ventes/achats sont des faux positifs.</summary>
    public const int JoursMinimumComparaison = 28;

    /// <summary>
    /// Builds the review only from the loaded rows; null inputs are treated as an empty balance.
    /// </summary>
    public static SyntheseResultat Construire(IReadOnlyList<LigneBalance> lignes, BalanceTotaux totaux, DateTime du, DateTime au)
    {
        lignes ??= Array.Empty<LigneBalance>();
        totaux ??= new BalanceTotaux();
        // Only the first row with that account number counts, and an absent account reads as 0.
        LigneBalance? compte(string numero) => lignes.FirstOrDefault(l => l.Compte == numero);
        decimal Credit(string numero) => compte(numero)?.Credit ?? 0m;
        decimal Debit(string numero) => compte(numero)?.Debit ?? 0m;

        // ---- Ventes : c'est le 700 qui fait foi ----
        decimal ventesHT = Credit("700");
        decimal tvaCollectee = Credit("44571");
        decimal achatsHT = Debit("600");
        decimal tvaDeductible = Debit("44566");
        decimal cashEspeces = Debit("53");
        decimal decaissementsEspeces = Credit("53");
        decimal cashTpe = Debit("512");
        decimal soldeClients = Debit("411");
        decimal dettesFournisseurs = Credit("401");

        // Also true for an empty list, so no rows gives the "balance vide" message.
        if (lignes.All(l => l.Debit == 0m && l.Credit == 0m))
            return new SyntheseBuilder()
                .Info("Balance vide : aucun mouvement ni solde de tiers sur la période.")
                .Construire();

        // Both bounds are inclusive: the same day for du and au gives 1 day.
        int jours = (int)(au.Date - du.Date).TotalDays + 1;

        // ---- Balance : détail des comptes et totaux ----
        var b = new SyntheseBuilder()
            .Donnee("Période", $"{du:dd/MM/yyyy} – {au:dd/MM/yyyy} ({Fmt.Pluriel(jours, "jour")})");
        foreach (var l in lignes)
            b.Donnee($"{l.Compte} {l.Libelle}",
                     $"débit {Fmt.Da(l.Debit)}, crédit {Fmt.Da(l.Credit)}");
        b.Donnee("Total débit", Fmt.Da(totaux.TotalDebit))
         .Donnee("Total crédit", Fmt.Da(totaux.TotalCredit));

        // ---- Ventes vs achats ----
        if (ventesHT <= 0 && achatsHT > 0)
        {
            b.Attention($"Aucune vente au compte 700 alors que {Fmt.Da(achatsHT)} d'achats figurent au 600.")
             .Recommander("Vérifier que les statistiques de ventes sont à jour pour cette période (« Contrôles & alertes »).");
        }
        else if (ventesHT > 0 && achatsHT <= 0 && jours >= JoursMinimumComparaison)
        {
            b.Attention($"{Fmt.Da(ventesHT)} de ventes HT sans aucun achat au 600 sur {Fmt.Pluriel(jours, "jour")}.")
             .Recommander("Vérifier que les factures fournisseurs de la période ont bien été saisies en entrées de stock.");
        }
        else if (ventesHT > 0 && achatsHT > 0)
        {
            double partAchats = Fmt.Part(achatsHT, ventesHT);
            // Example: purchases 120 000 DA against sales 100 000 DA give 120 %, which reaches the
            // threshold over 28 days or more.
            if (partAchats >= AchatsSurVentesEleve && jours >= JoursMinimumComparaison)
            {
                b.Attention($"Les achats HT du compte 600 ({Fmt.Da(achatsHT)}) dépassent les ventes HT du compte 700 " +
                            $"({Fmt.Da(ventesHT)}) : {Fmt.Pct(partAchats)} des ventes.")
                 .Recommander("Contrôler dans « Valeur de stock » si le stock a augmenté d'autant ; sinon, " +
                              "rechercher une entrée saisie en double ou avec un prix erroné.");
            }
            else
            {
                b.Info($"Ventes HT {Fmt.Da(ventesHT)} (compte 700), achats HT {Fmt.Da(achatsHT)} (compte 600) : " +
                       $"les achats représentent {Fmt.Pct(partAchats)} des ventes.");
            }
        }
        // Checked outside the chain, because a negative 600 matches none of its branches.
        if (achatsHT < 0)
        {
            b.Attention($"Compte 600 négatif ({Fmt.Da(achatsHT)}) : les avoirs dépassent les achats de la période.")
             .Recommander("Vérifier la date et le montant des avoirs fournisseurs de la période.");
        }

        if (ventesHT > 0)
        {
            double partCollecte = Fmt.Part(tvaCollectee, ventesHT);
            // Strictly above the threshold; exactly 19.5 % passes without an alert.
            if (partCollecte > TauxCollecteMaximal)
            {
                b.Attention($"TVA collectée ({Fmt.Da(tvaCollectee)}) égale à {Fmt.Pct(partCollecte)} des ventes HT : " +
                            "plus que le taux normal ne le permet.")
                 .Recommander("Rapprocher le compte 44571 du détail par taux dans « Comptabilité (G50) ».");
            }
        }
        // Runs only when there are purchases, so a period of sales alone raises no alert.
        if (tvaCollectee > 0 && tvaDeductible == 0 && achatsHT > 0)
        {
            b.Attention($"TVA collectée de {Fmt.Da(tvaCollectee)} mais aucune TVA déductible au 44566 sur " +
                        $"{Fmt.Da(achatsHT)} d'achats.")
             .Recommander("Vérifier que la TVA est bien saisie sur les factures d'achat de parapharmacie.");
        }
        if (tvaCollectee != 0 || tvaDeductible != 0)
        {
            b.Info($"TVA : {Fmt.Da(tvaCollectee)} collectée (44571), {Fmt.Da(tvaDeductible)} déductible (44566), " +
                   $"écart de {Fmt.Da(tvaCollectee - tvaDeductible)}.");
        }

        // ---- Encaissements : ventes au 700 sans encaissement au 53 ni au 512 ----
        decimal especesEncaissees = cashEspeces + cashTpe;
        if (ventesHT > 0 && especesEncaissees == 0)
        {
            b.Attention("Des ventes figurent au 700 mais aucun encaissement au 53 (caisse) ni au 512 (TPE).")
             .Recommander("Vérifier dans « Trésorerie & caisse » que les sessions de la période ont bien enregistré leurs opérations.");
        }
        else if (especesEncaissees > 0)
        {
            b.Info($"Encaissements : {Fmt.Da(cashEspeces)} en espèces (53) et {Fmt.Da(cashTpe)} par TPE (512) ; " +
                   $"décaissements d'espèces : {Fmt.Da(decaissementsEspeces)}.");
        }
        // The second condition stops an alert when both sides are zero.
        if (decaissementsEspeces > cashEspeces && decaissementsEspeces > 0)
        {
            b.Attention($"Le compte 53 est créditeur : {Fmt.Da(decaissementsEspeces)} d'espèces sorties " +
                        $"pour {Fmt.Da(cashEspeces)} entrées.")
             .Recommander("Revoir les retraits et retours d'espèces de la période dans « Trésorerie & caisse ».");
        }

        // ---- Soldes à date : jamais appariés aux ventes de la période ----
        if (soldeClients > 0 || dettesFournisseurs > 0)
        {
            b.Info($"Soldes à date : {Fmt.Da(soldeClients)} de créances clients (411) et " +
                   $"{Fmt.Da(dettesFournisseurs)} de dettes fournisseurs (401) ; ce ne sont pas des mouvements de la période.")
             .Recommander("Suivre ces soldes compte par compte dans « Clients & Fournisseurs ».");
        }

        // ---- Rappel de périmètre : un seul exemplaire, en fin de synthèse ----
        if (totaux.Ecart != 0)
        {
            b.Info($"L'écart débit − crédit ({Fmt.Da(totaux.Ecart)}) est attendu : cette synthèse n'est pas tenue " +
                   "en partie double et doit être rapprochée de la comptabilité générale.");
        }

        return b.Construire();
    }
}
