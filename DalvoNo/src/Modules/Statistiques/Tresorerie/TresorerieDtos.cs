namespace DalvoNo.Modules.Statistiques.Tresorerie
{
    /// <summary>
    /// Indicateurs trésorerie/caisse agrégés sur une fenêtre (encaissements,
    /// décaissements, crédit accordé, écarts). Nombres bruts, mise en forme dans
    /// le XAML (locale fr-FR) — pattern SessionsDtos.cs Stock.
    /// </summary>
    public class TresorerieKpis
    {
        /// <summary>Total des encaissements (tous moyens confondus).</summary>
        public decimal Encaissements { get; set; }
        /// <summary>Part des encaissements faite en TPE/CarteBancaire.</summary>
        public decimal EncaissementsTpe { get; set; }
        /// <summary>Total des décaissements.</summary>
        public decimal Decaissements { get; set; }
        /// <summary>Total du crédit accordé sur la fenêtre.</summary>
        public decimal CreditAccorde { get; set; }
        /// <summary>Σ Difference de toutes les clôtures (signe conservé).</summary>
        public decimal EcartTotal { get; set; }
        /// <summary>Σ des écarts négatifs (en valeur absolue).</summary>
        public decimal Manquants { get; set; }
        /// <summary>Σ des écarts positifs.</summary>
        public decimal Excedents { get; set; }
        /// <summary>Nombre de sessions ouvertes sur la fenêtre (Opened dans la plage).</summary>
        public int NbSessions { get; set; }

        /// <summary>Bilan de caisse net.</summary>
        public decimal FluxNet => Encaissements - Decaissements;

        /// <summary>
        /// Flows are rounded to whole dinars; shortfall figures below keep two decimals.
        /// </summary>
        public string EncaissementsStr => $"{Encaissements:N0} DA";
        public string DecaissementsStr => $"{Decaissements:N0} DA";
        public string FluxNetStr => $"{FluxNet:N0} DA";
        public string EcartTotalStr => $"{EcartTotal:N2} DA";
        public string ManquantsStr => $"{Manquants:N2} DA";
        public string ExcedentsStr => $"{Excedents:N2} DA";

        /// <summary>True si l'écart net de caisse est un manque (négatif) — KPI rose.</summary>
        public bool EcartEstManquant => EcartTotal < 0m;
    }

    /// <summary>
    /// Une clôture de caisse (ecart CashCloseSession → closer).
    /// Theorique = Opening +
    /// SalesCash − Withdrawals.
    /// </summary>
    public class EcartSession
    {
        /// <summary>Date de clôture (LastSaleAt, fallback Opened), dd/MM/yyyy HH:mm, locale.</summary>
        public string Date { get; set; }
        /// <summary>Employé clôturant.</summary>
        public string Employe { get; set; }
        /// <summary>
        /// Workstation number; exported as a plain integer.
        /// </summary>
        public int Poste { get; set; }
        /// <summary>Fond de départ déclaré.</summary>
        public decimal Fond { get; set; }
        /// <summary>Espèces attendues (Fond + encaissements espèces − retraits).</summary>
        public decimal Theorique { get; set; }
        /// <summary>Espèces réellement comptées.</summary>
        public decimal Reel { get; set; }
        /// <summary>Écart signé (Réel − Théorique). Négatif = manque.</summary>
        public decimal Ecart { get; set; }
        /// <summary>True si la session a été fermée sans comptage (pas d'écart mesuré).</summary>
        public bool SansComptage { get; set; }

        public string FondStr => $"{Fond:N2}";
        public string TheoriqueStr => $"{Theorique:N2}";
        public string ReelStr => $"{Reel:N2}";
        /// <summary>
        /// A plus sign is added for zero and positive values; negative ones already carry their
        /// minus sign.
        /// </summary>
        public string EcartStr => $"{(Ecart >= 0 ? "+" : "")}{Ecart:N2}";
        /// <summary>True si l'écart est un manque (négatif) — ligne rose.</summary>
        public bool EstManquant => Ecart < 0m;
    }

    /// <summary>
    /// Écart cumulé par employé sur la fenêtre (GroupBy CashCloseSession → closer,
    /// seule vraie source d'écart par employé).
    /// </summary>
    public class EcartEmploye
    {
        /// <summary>
        /// Name of the employee who closed the sessions, used as the grouping key.
        /// </summary>
        public string Employe { get; set; }
        /// <summary>Nombre de clôtures de l'employé sur la fenêtre.</summary>
        public int NbSessions { get; set; }
        /// <summary>Σ des écarts signés (négatif = cumulé de manques).</summary>
        public decimal EcartTotal { get; set; }
        /// <summary>Écart moyen signé par clôture (EcartTotal / NbSessions).</summary>
        public decimal EcartMoyen => NbSessions > 0 ? System.Math.Round(EcartTotal / NbSessions, 2) : 0m;

        public string EcartTotalStr => $"{(EcartTotal >= 0 ? "+" : "")}{EcartTotal:N2}";
        public string EcartMoyenStr => $"{(EcartMoyen >= 0 ? "+" : "")}{EcartMoyen:N2}";
        public string NbSessionsStr => $"{NbSessions:N0}";
        /// <summary>
        /// A net shortfall marks the row even if some closings had surpluses.
        /// </summary>
        public bool EstManquant => EcartTotal < 0m;
    }
}
