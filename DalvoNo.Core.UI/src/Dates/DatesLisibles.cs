using System;
using System.Globalization;

namespace DalvoNo.Core.UI.Dates
{
    // Affichage lisible des dates. Source unique, pour ne plus voir
    // "dd/MM/yyyy" code en dur un peu partout.
    public static class DatesLisibles
    {
        // En deca de cette date, la valeur est consideree comme absente.
        public static readonly DateTime DateMinimale = new DateTime(1900, 1, 2);

        public const int SeuilJoursRelatifs = 3;
        public const int SeuilJoursEcheance = 20;

        public const string MotifDate = "dd/MM/yyyy";
        public const string Absente = "—";

        // Vrai si la date doit etre affichee ; une date absente ou anterieure a
        // DateMinimale ne l'est pas.
        public static bool EstRenseignee(DateTime? valeur)
            => valeur is DateTime d && d >= DateMinimale;

        // Forme relative ("aujourd'hui" / "demain" / "dans 2 jours" / "il y a 3 jours")
        // jusqu'a 3 jours ; au-dela, le motif. Dates absentes : "—".
        public static string Relative(DateTime? valeur, string? motif = MotifDate, CultureInfo? culture = null)
        {
            if (!EstRenseignee(valeur)) return Absente;
            var v = valeur!.Value;
            culture ??= CultureInfo.CurrentCulture;
            var motRel = MotRelatif(v);
            return motRel is null
                ? v.ToString(motif ?? MotifDate, culture)
                : PorteUneHeure(motif) ? $"{motRel} {v:HH:mm}" : motRel;
        }

        private static string? MotRelatif(DateTime date)
        {
            // Compares calendar days only, so 23:59 yesterday and 00:01 today still differ by one
            // day.
            var jours = (date.Date - DateTime.Today).Days;
            return jours switch
            {
                0 => "aujourd'hui",
                1 => "demain",
                -1 => "hier",
                > 0 and <= SeuilJoursRelatifs => $"dans {(date.Date - DateTime.Today).Days} jours",
                < 0 and >= -SeuilJoursRelatifs => $"il y a {(DateTime.Today - date.Date).Days} jours",
                _ => null
            };
        }

        // Variante avec article : "le" devant une date exacte, "du" contracte devant la forme relative.
        public static string RelativeAvecArticle(DateTime? valeur, string article = "le",
            string? motif = MotifDate, CultureInfo? culture = null)
        {
            if (!EstRenseignee(valeur)) return Absente;
            var v = valeur!.Value;
            culture ??= CultureInfo.CurrentCulture;
            var motRel = MotRelatif(v);
            if (motRel is null)
                return article + " " + v.ToString(motif ?? MotifDate, culture);
            var texte = PorteUneHeure(motif) ? $"{motRel} {v:HH:mm}" : motRel;
            // Avec "du", la forme relative prend "d'" devant une voyelle ou un h
            // ("d'aujourd'hui", "d'hier", "d'il y a 3 jours"), "de" sinon.
            if (article == "du")
                return motRel[0] is 'a' or 'h' or 'i' ? "d'" + texte : "de " + texte;
            // Other articles are dropped before a relative phrase, e.g. "le" with "demain" gives
            // just "demain".
            return texte;
        }

        // Forme "echeance" : "reste X jours" / "en retard de X jours" ; au-dela de
        // SeuilJoursEcheance jours, le motif.
        public static string Echeance(DateTime? valeur, string? motif = MotifDate, CultureInfo? culture = null)
        {
            if (!EstRenseignee(valeur)) return Absente;
            var v = valeur!.Value;
            culture ??= CultureInfo.CurrentCulture;
            var jours = (v.Date - DateTime.Today).Days;
            return jours switch
            {
                0 => "échoit aujourd'hui",
                1 => "reste 1 journée",
                -1 => "en retard d'1 jour",
                > 1 and <= SeuilJoursEcheance => $"reste {jours} jours",
                _ => jours > SeuilJoursEcheance ? v.ToString(motif ?? MotifDate, culture)
                                            : $"en retard de {-jours} jours"
            };
        }

        // Vrai si le motif contient une heure (H ou h) hors litteral entre guillemets.
        private static bool PorteUneHeure(string? motif)
        {
            if (string.IsNullOrEmpty(motif)) return false;
            char quote = '\0';
            foreach (var car in motif)
            {
                // Inside a quoted literal, letters are skipped until the matching quote closes it,
                // so 'h' in a literal text does not count.
                if (quote != '\0')
                {
                    if (car == quote) quote = '\0';
                    continue;
                }
                if (car is '"' or '\'') quote = car;
                else if (car is 'H' or 'h') return true;
            }
            return false;
        }
    }
}
