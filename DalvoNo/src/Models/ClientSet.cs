/*
 * Holds one client's identity, contact, location, credit account and health-insurance data as a
 * Prism bindable entity, with each stored property raising change notification through
 * SetProperty. Properties marked NotMapped are not stored; they are recomputed on every read from
 * stored values and the current date. These include the age from a free-form birth string, the
 * due-date and identity-card expiry status, and the insurer from the paying-centre code. Because
 * the identity-expiry values have no field of their own, the DateExpirationCin setter raises their
 * notifications. The relation, sale and treatment collections start as empty lists rather than
 * null.
 */
using DalvoNo.Core.Searching;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using DalvoNo.Core.Abstractions;
using System.Linq;

namespace DalvoNo.Models
{
    public class ClientSet : BindableBase, IActivable, IPKable
    {
        private int id;
        private string nom = string.Empty;
        private string prenom = string.Empty;
        private SexType sex;
        private string? dateNaissance = string.Empty;

        public int Id
        {
            get => id;
            set => SetProperty(ref id, value);
        }

        [SearchUI("Nom client")]
        public string Nom
        {
            get => nom;
            set => SetProperty(ref nom, value);
        }

        [SearchUI("Prénom client")]
        public string Prenom
        {
            get => prenom;
            set => SetProperty(ref prenom, value);
        }

        public SexType Sex
        {
            get => sex;
            set => SetProperty(ref sex, value);
        }

        [SearchUI(null)]
        public string? DateNaissance
        {
            get => dateNaissance;
            set => SetProperty(ref dateNaissance, value);
        }

        /// <summary>
        /// Works in three steps: a blank birth string gives 0, a string DateTime.TryParse accepts
        /// gives an exact age, and any other string falls back to the first plausible four-digit
        /// year inside it.
        /// </summary>
        [NotMapped]
        public int Age
        {
            get
            {
                int currentYear = DateTime.Today.Year;

                if (string.IsNullOrWhiteSpace(DateNaissance))
                    return 0;

                // ✅ Si c'est une vraie date, on calcule l'âge dynamiquement
                if (DateTime.TryParse(DateNaissance, out DateTime birthDate))
                {
                    int age = currentYear - birthDate.Year;
                    // Example: someone born later in the calendar year than today first gets a
                    // year difference of 30. Because the birthday has not come yet, this drops to
                    // 29.
                    if (birthDate.Date > DateTime.Today.AddYears(-age)) age--; // si pas encore fêté cette année, on retire
                    return age;
                }

                // 🔍 Sinon on traite comme une année fixe (ex: "1991", "2005-01-01")
                // Recherche directe d'une année dans la chaîne (4 chiffres consécutifs)
                ReadOnlySpan<char> span = DateNaissance;
                // The loop stops four characters before the end so that span[i+3] stays in range.
                // Strings shorter than four characters skip the loop and give 0.
                for (int i = 0; i <= span.Length - 4; i++)
                {
                    if (char.IsDigit(span[i]) && char.IsDigit(span[i+1]) && char.IsDigit(span[i+2]) && char.IsDigit(span[i+3]))
                    {
                        // Only ASCII-style digit runs reach here, so this parse sees exactly four
                        // digit characters. In a longer run such as "19910", each four-character
                        // offset is tried in turn.
                        int parsedYear = int.Parse(span.Slice(i, 4));
                        // Years up to 1900 and future years are skipped, and scanning goes on.
                        // Month and day are ignored here, so a group equal to the current year
                        // minus 40 gives 40 even if the birthday has not yet come.
                        if (parsedYear > 1900 && parsedYear <= currentYear)
                        {
                            return currentYear - parsedYear;
                        }
                    }
                }

                return 0;
            }
        }


        /// <summary>
        /// Strictly above 75. An unknown birth string reads as age 0 and so gives false.
        /// </summary>
        [NotMapped]
        public bool IsAbove75YearsOld => Age > 75;

        private string? adresse;
        private int? wilayaId;
        private WilayaSet? wilaya;
        private int? dairaId;
        private DairaSet? daira;

        private string? telephone;
        private string? email;
        private decimal solde;
        private decimal soldeInitiale;
        private DateTime echeance;
        private decimal seuilCredit;
        private decimal limitCredit;
        private bool bloqueLimitCredit;
        private string? observations;
        private DateTime dateCreation;

        private string? nss;
        private string? npi;
        private string? ninHash;
        private DateTime? dateEmissionCin;
        private DateTime? dateExpirationCin;

        public string? Adresse
        {
            get => adresse;
            set => SetProperty(ref adresse, value);
        }

        public int? WilayaId
        {
            get => wilayaId;
            set => SetProperty(ref wilayaId, value);
        }

        public WilayaSet? Wilaya
        {
            get => wilaya;
            set => SetProperty(ref wilaya, value);
        }

        public int? DairaId
        {
            get => dairaId;
            set => SetProperty(ref dairaId, value);
        }

        public DairaSet? Daira
        {
            get => daira;
            set => SetProperty(ref daira, value);
        }

        public string? Telephone
        {
            get => telephone;
            set => SetProperty(ref telephone, value);
        }

        public string? Email
        {
            get => email;
            set => SetProperty(ref email, value);
        }

        public decimal Solde
        {
            get => solde;
            set => SetProperty(ref solde, value);
        }

        public decimal SoldeInitiale
        {
            get => soldeInitiale;
            set => SetProperty(ref soldeInitiale, value);
        }

        public DateTime Echeance
        {
            get => echeance;
            set => SetProperty(ref echeance, value);
        }

        /// <summary>
        /// Compares with the current time, not just the date. An Echeance left at its default
        /// DateTime value therefore always reads as passed.
        /// </summary>
        [NotMapped]
        public bool IsEcheancePassed => DateTime.Now > echeance;

        public decimal SeuilCredit
        {
            get => seuilCredit;
            set => SetProperty(ref seuilCredit, value);
        }

        public decimal LimitCredit
        {
            get => limitCredit;
            set => SetProperty(ref limitCredit, value);
        }

        public bool BloqueLimitCredit
        {
            get => bloqueLimitCredit;
            set => SetProperty(ref bloqueLimitCredit, value);
        }

        public string? Observations
        {
            get => observations;
            set => SetProperty(ref observations, value);
        }

        public DateTime DateCreation
        {
            get => dateCreation;
            set => SetProperty(ref dateCreation, value);
        }

        [SearchUI("NSS")]
        public string? NSS
        {
            get => nss;
            set => SetProperty(ref nss, value);
        }

        /// <summary>
        /// True as soon as NSS holds any non-empty text; the content is not checked.
        /// </summary>
        [NotMapped]
        public bool HasInsurance => !string.IsNullOrEmpty(NSS);

        public string? NPI
        {
            get => npi;
            set => SetProperty(ref npi, value);
        }

        public string? NinHash
        {
            get => ninHash;
            set => SetProperty(ref ninHash, value);
        }

        public DateTime? DateEmissionCin
        {
            get => dateEmissionCin;
            set => SetProperty(ref dateEmissionCin, value);
        }

        public DateTime? DateExpirationCin
        {
            get => dateExpirationCin;
            set
            {
                // All six identity-expiry properties are computed from this date, so bindings only
                // see their new values if they are raised here. They are raised only when
                // SetProperty reports a real change.
                if (SetProperty(ref dateExpirationCin, value))
                {
                    RaisePropertyChanged(nameof(HasIdentityExpiration));
                    RaisePropertyChanged(nameof(IsIdentityExpired));
                    RaisePropertyChanged(nameof(IsIdentityExpiringSoon));
                    RaisePropertyChanged(nameof(IsIdentityValid));
                    RaisePropertyChanged(nameof(IdentityExpirationLabel));
                    RaisePropertyChanged(nameof(IdentityExpirationTimeLeft));
                }
            }
        }

        [NotMapped]
        public bool HasIdentityExpiration => DateExpirationCin.HasValue;

        /// <summary>
        /// Expired means the expiry date is strictly before today, so a card that expires today
        /// still counts as not expired.
        /// </summary>
        [NotMapped]
        public bool IsIdentityExpired =>
            DateExpirationCin is { } d && d.Date < DateTime.Today;

        /// <summary>
        /// Covers today through today plus IdentityExpirationWarnDays, both ends included. A card
        /// expiring in exactly 90 days is "expiring soon", and one expiring in 91 days is valid.
        /// </summary>
        [NotMapped]
        public bool IsIdentityExpiringSoon =>
            DateExpirationCin is { } d
            && d.Date >= DateTime.Today
            && (d.Date - DateTime.Today).TotalDays <= IdentityExpirationWarnDays;

        /// <summary>
        /// False when no expiry date is set, so a client without a date is neither valid, expired
        /// nor expiring soon.
        /// </summary>
        [NotMapped]
        public bool IsIdentityValid =>
            HasIdentityExpiration && !IsIdentityExpired && !IsIdentityExpiringSoon;

        /// <summary>
        /// Expired is tested first, so the three labels are exclusive. A missing date gives an
        /// empty label rather than "Valide".
        /// </summary>
        [NotMapped]
        public string IdentityExpirationLabel =>
            HasIdentityExpiration
                ? (IsIdentityExpired ? "Expirée" : IsIdentityExpiringSoon ? "Expire bientôt" : "Valide")
                : string.Empty;

        private const int IdentityExpirationWarnDays = 90;

        /// <summary>
        /// Builds a years/months/days span between today and the expiry date, prefixed with
        /// "Expirée depuis" or "Expire dans". Empty when no date is set.
        /// </summary>
        [NotMapped]
        public string IdentityExpirationTimeLeft
        {
            get
            {
                if (DateExpirationCin is not { } end) return string.Empty;

                var today = DateTime.Today;
                var expired = end.Date < today;
                // ComputeYMD expects from ≤ to, so the two dates are swapped for an expired card.
                // The span is therefore never negative, and the prefix carries the direction.
                var (y, m, d) = ComputeYMD(expired ? end.Date : today, expired ? today : end.Date);
                var sb = FormatYMD(y, m, d);

                return expired ? $"Expirée depuis {sb}" : $"Expire dans {sb}";
            }
        }

        /// <summary>
        /// Subtracts each field separately, then borrows. Example in a non-leap year, from 20
        /// January to 5 March: d = 5 − 20 = −15, plus 28 days of February gives 13, and m = 2 − 1 =
        /// 1, so the result is 0 years, 1 month, 13 days.
        /// </summary>
        private static (int y, int m, int d) ComputeYMD(DateTime from, DateTime to)
        {
            var y = to.Year - from.Year;
            var m = to.Month - from.Month;
            var d = to.Day - from.Day;

            if (d < 0)
            {
                // Days are borrowed from the month before the target date, because that is the
                // month the day count crosses.
                var borrow = to.AddMonths(-1);
                d += DateTime.DaysInMonth(borrow.Year, borrow.Month);
                m -= 1;
            }
            // Example: from 10 November to 15 February of the next year gives y = 1, m = −9, d =
            // 5. This becomes 0 years, 3 months, 5 days.
            if (m < 0)
            {
                m += 12;
                y -= 1;
            }
            return (y, m, d);
        }

        /// <summary>
        /// Zero fields are left out and the rest are joined with spaces, so (1, 0, 3) gives "1 an 3
        /// jours".
        /// </summary>
        private static string FormatYMD(int y, int m, int d)
        {
            var parts = new List<string>(3);

            // "mois" has the same singular and plural form, so only the count changes in the month
            // part. Years and days switch between singular and plural.
            if (y > 0) parts.Add(y == 1 ? "1 an" : $"{y} ans");
            if (m > 0) parts.Add(m == 1 ? "1 mois" : $"{m} mois");
            // Show days when <1 month, and when everything is zero keep it explicit
            if (d > 0 || parts.Count == 0) parts.Add(d == 1 ? "1 jour" : $"{d} jours");

            return string.Join(' ', parts);
        }

        private string rang = string.Empty;
        private decimal tp;
        private string? centrePayeur;
        private bool? isCarteChifaIndividuelle;
        private bool isTiersPayant;
        private TypeAssure? typeAssure;
        private DateTime? finDroits;
        private decimal soldeCarte;
        private decimal soldeFamille;

        public string Rang
        {
            get => rang;
            set => SetProperty(ref rang, value);
        }

        /// <summary>
        /// Only the rank "00" counts as the insured person.
        /// </summary>
        [NotMapped]
        public bool IsAssure => !string.IsNullOrEmpty(rang) && rang == "00";

        public decimal TP
        {
            get => tp;
            set => SetProperty(ref tp, value);
        }

        public string? CentrePayeur
        {
            get => centrePayeur;
            set => SetProperty(ref centrePayeur, value);
        }

        /// <summary>
        /// Maps only on the first character of CentrePayeur: '1' or '9' gives CNAS, '2' or '8'
        /// gives CASNOS. Any other first character, or an empty or null code, gives None.
        /// </summary>
        [NotMapped]
        public InsuranceProvider InsuranceProvider
        {
            get
            {
                if (!string.IsNullOrEmpty(CentrePayeur))
                {
                    switch (CentrePayeur[0])
                    {
                        case '1':
                        case '9':
                            return InsuranceProvider.CNAS;
                        case '2':
                        case '8':
                            return InsuranceProvider.CASNOS;
                    }
                }

                return InsuranceProvider.None;
            }
        }

        public bool? IsCarteChifaIndividuelle
        {
            get => isCarteChifaIndividuelle;
            set => SetProperty(ref isCarteChifaIndividuelle, value);
        }

        public bool IsTiersPayant { get => isTiersPayant; set => SetProperty(ref isTiersPayant, value); }

        public TypeAssure? TypeAssure { get => typeAssure; set => SetProperty(ref typeAssure, value); }

        public DateTime? FinDroits { get => finDroits; set => SetProperty(ref finDroits, value); }

        /// <summary>
        /// New clients start active.
        /// </summary>
        private bool actif = true;

        public bool Actif
        {
            get => actif;
            set => SetProperty(ref actif, value);
        }

        /// <summary>
        /// Backing field so the collection setter can raise change notification. It starts as an
        /// empty list, like the navigation collections below.
        /// </summary>
        private ICollection<ClientTraitementSet> clientTratementSets = new List<ClientTraitementSet>();

        public virtual ICollection<ClientRelationSet> Relations { get; set; } = new List<ClientRelationSet>();

        public virtual ICollection<ClientRelationSet> RelationsInverses { get; set; } = new List<ClientRelationSet>();

        public virtual ICollection<SortieVenteSetBase> SortieBases { get; set; } = new List<SortieVenteSetBase>();

        public ICollection<ClientTraitementSet> ClientTratementSets { get => clientTratementSets; set => SetProperty(ref clientTratementSets, value); }

        public decimal SoldeCarte { get => soldeCarte;
            set => SetProperty(ref soldeCarte, value); }
        public decimal SoldeFamille { get => soldeFamille;
            set => SetProperty(ref soldeFamille, value); }

        /// <summary>
        /// Null-checked because the setter accepts null. True once at least one treatment line is
        /// attached.
        /// </summary>
        [NotMapped]
        public bool IsMC => ClientTratementSets != null && ClientTratementSets.Count > 0;

        /// <summary>
        /// Default Nom and Prenom are empty strings, so a blank client prints as a single space.
        /// </summary>
        public override string ToString()
        {
            return Nom + " " + Prenom;
        }

    }

}
