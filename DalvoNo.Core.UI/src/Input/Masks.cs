/*
 * Holds reusable input mask patterns as string constants for dates and times, phone numbers, bank,
 * tax, card and plate identifiers and lot codes, with 0 at each digit position and the separators
 * shown between groups.
 */
namespace DalvoNo.Core.UI.Input
{
    // Masques de saisie usuels.
    public static class Masks
    {
        public const string DateFr = "00/00/0000";
        public const string Time = "00:00";
        public const string TimeWithSeconds = "00:00:00";
        public const string DateTimeFr = "00/00/0000 00:00";

        public const string PhoneMobileDz = "00 00 00 00 00";
        public const string PhoneFixeDz = "000 00 00 00";

        /// <summary>
        /// Four digit groups of 5, 5, 10 and 2 positions.
        /// </summary>
        public const string Rib = "00000 00000 0000000000 00";

        // Identifiants fiscaux.
        public const string Nif = "000000000000000";
        /// <summary>
        /// Same fifteen-position pattern as Nif.
        /// </summary>
        public const string Nis = "000000000000000";
        public const string RegistreCommerce = "00/00-0000000 A 00";

        public const string CreditCard = "0000 0000 0000 0000";
        public const string CardExpiry = "00/00";
        public const string Cvv = "000";

        public const string LicensePlateDz = "000000-000-00";

        // Code lot : ">" bascule les lettres en majuscules a la saisie.
        public const string LotCode = ">LLLLL-0000";
    }
}
