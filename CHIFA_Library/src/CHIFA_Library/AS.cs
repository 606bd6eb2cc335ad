/*
 * Holds one insured person's card data as flat string properties for COM clients and fills them
 * from an APICNAS session. Lire_AS resets every string property to empty. It then reads each field
 * by its dotted key, guarding each read on its own, and queries the card version. Last, it
 * reformats dates and derives the rate label. FormatDates and FormatTaux call Length and Trim
 * without null checks, so they depend on that reset having run.
 */
using System;
using System.Runtime.InteropServices;
using APICNAS;

namespace CHIFA_Library
{
    /// <summary>
    /// ComVisible exposes the public properties to COM callers; the internal Lire_AS is outside
    /// that surface, so only library code fills an instance.
    /// </summary>
    [ComVisible(true)]
    public class AS
    {
        /// <summary>
        /// Property names mirror the session keys read in Lire_AS with dots turned into
        /// underscores, e.g. CS_ASSURE_NUMERO comes from "CS.ASSURE.NUMERO"; properties Lire_AS
        /// does not read stay empty strings.
        /// </summary>
        public string CS_ASSURE_NUMERO { get; set; }
        public string CS_ASSURE_NOMLA { get; set; }
        public string CS_ASSURE_PRENOMLA { get; set; }
        public string CS_ASSURE_DATENAISSANCE { get; set; }
        public string CS_ASSURE_NOMAR { get; set; }
        public string CS_ASSURE_PRENOMAR { get; set; }
        public string CS_ASSURANCE_EMPLOYEUR { get; set; }
        public string CS_ASSURANCE_STATUT { get; set; }
        public string CS_ASSURANCE_POSITION { get; set; }
        public string CS_ASSURANCE_DATEAFFI { get; set; }
        public string CS_ASSURANCE_ORGAAFFI { get; set; }
        public string CS_ASSURANCE_CENTREAFFI { get; set; }
        public string CS_ASSURANCE_REGIME { get; set; }
        public string CS_ASSURANCE_RELATION { get; set; }
        public string CS_ASSURANCE_MODERENUM { get; set; }
        public string CS_ASSURANCE_SALAIRE { get; set; }
        public string CS_ASSURANCE_PERIODE { get; set; }
        public string CS_ASSURANCE_TAUXAT { get; set; }
        public string CS_ASSURANCE_MONTANTAT { get; set; }
        public string CS_ASSURANCE_CATEGORIEINV { get; set; }
        public string CS_ASSURANCE_MONTANTINV { get; set; }
        public string CS_MUTUELLE_CODE { get; set; }
        public string CS_MUTUELLE_NUMERO { get; set; }
        public string CS_MUTUELLE_DATEFIN { get; set; }
        public string CS_MUTUELLE_PHARMACIES { get; set; }
        public string CS_MUTUELLE_MEDECINS { get; set; }
        public string CS_MUTUELLE_STRUCTURES { get; set; }
        public string CS_DROITS_CODE { get; set; }
        public string CS_DROITS_DATEFIN { get; set; }
        public string CS_DROITS_TAUX { get; set; }
        /// <summary>
        /// Not read from the session: FormatTaux derives it from CS_DROITS_TAUX.
        /// </summary>
        public string CS_DROITS_TAUX2 { get; set; }
        public string CS_URGENCE_GROUPE { get; set; }
        public string CS_URGENCE_MALADIE { get; set; }
        public string CS_URGENCE_CONTREINDIQUE1 { get; set; }
        public string CS_URGENCE_CONTREINDIQUE2 { get; set; }
        public string CS_URGENCE_CONTREINDIQUE3 { get; set; }
        public string CS_URGENCE_TELEPHONE { get; set; }
        public string CS_URGENCE_MEDECIN { get; set; }
        public string CS_ADMIN_STATUT { get; set; }
        public string CS_ADMIN_TYPE { get; set; }
        public string CS_CARD_CSN { get; set; }
        public string CS_CARD_VERSION { get; set; }
        public string CS_ASSURE_SEXE { get; set; }
        public string CS_ASSURE_NIN { get; set; }

        /// <summary>
        /// Public parameterless constructor, as COM creation needs; every string property starts
        /// empty rather than null.
        /// </summary>
        public AS()
        {
            this.SetDefaultValues();
        }

        /// <summary>
        /// Works by reflection over public properties, so a string property added later is reset
        /// too; non-string properties are left as they are.
        /// </summary>
        private void SetDefaultValues()
        {
            foreach (System.Reflection.PropertyInfo prop in this.GetType().GetProperties())
            {
                if (prop.PropertyType == typeof(string))
                {
                    prop.SetValue(this, string.Empty);
                }
            }
        }

        internal void Lire_AS(APICNAS.Session session)
        {
            // Resetting first keeps a reused instance from holding a previous card's values in
            // fields whose read fails below; a null session returns the object all empty.
            SetDefaultValues();
            if (session == null) return;

            // Each read has its own try, so a missing or failing key leaves only that property
            // empty and the remaining keys are still read.
            try { this.CS_ASSURE_NUMERO = session.LireDonneeAS("CS.ASSURE.NUMERO").ToString(); } catch { }
            try { this.CS_ASSURE_NOMLA = session.LireDonneeAS("CS.ASSURE.NOMLA").ToString(); } catch { }
            try { this.CS_ASSURE_PRENOMLA = session.LireDonneeAS("CS.ASSURE.PRENOMLA").ToString(); } catch { }
            try { this.CS_ASSURE_DATENAISSANCE = session.LireDonneeAS("CS.ASSURE.DATENAISSANCE").ToString(); } catch { }
            try { this.CS_ASSURE_NOMAR = session.LireDonneeAS("CS.ASSURE.NOMAR").ToString(); } catch { }
            try { this.CS_ASSURE_PRENOMAR = session.LireDonneeAS("CS.ASSURE.PRENOMAR").ToString(); } catch { }
            try { this.CS_ASSURANCE_EMPLOYEUR = session.LireDonneeAS("CS.ASSURANCE.EMPLOYEUR").ToString(); } catch { }
            try { this.CS_ASSURANCE_STATUT = session.LireDonneeAS("CS.ASSURANCE.STATUT").ToString(); } catch { }
            try { this.CS_ASSURANCE_POSITION = session.LireDonneeAS("CS.ASSURANCE.POSITION").ToString(); } catch { }
            try { this.CS_ASSURANCE_CENTREAFFI = session.LireDonneeAS("CS.ASSURANCE.CENTREAFFI").ToString(); } catch { }
            try { this.CS_MUTUELLE_CODE = session.LireDonneeAS("CS.MUTUELLE.CODE").ToString(); } catch { }
            try { this.CS_MUTUELLE_NUMERO = session.LireDonneeAS("CS.MUTUELLE.NUMERO").ToString(); } catch { }
            try { this.CS_MUTUELLE_DATEFIN = session.LireDonneeAS("CS.MUTUELLE.DATEFIN").ToString(); } catch { }
            try { this.CS_DROITS_DATEFIN = session.LireDonneeAS("CS.DROITS.DATEFIN").ToString(); } catch { }
            try { this.CS_DROITS_TAUX = session.LireDonneeAS("CS.DROITS.TAUX").ToString(); } catch { }
            try { this.CS_ADMIN_STATUT = session.LireDonneeAS("CS.ADMIN.STATUT").ToString(); } catch { }
            try { this.CS_ADMIN_TYPE = session.LireDonneeAS("CS.ADMIN.TYPE").ToString(); } catch { }
            try { this.CS_ASSURE_SEXE = session.LireDonneeAS("CS.ASSURE.SEXE").ToString(); } catch { }
            try { this.CS_ASSURE_NIN = session.LireDonneeAS("CS.ASSURE.NIN").ToString(); } catch { }

            try 
            {
                // GetCardInfo writes through a by-ref object: true gives "2", false gives "1", and
                // a throwing call or a non-bool value (the cast throws) reaches the catch and
                // gives "1".
                object isV2 = false;
                session.GetCardInfo(ref isV2);
                this.CS_CARD_VERSION = (bool)isV2 ? "2" : "1";
            }
            catch { this.CS_CARD_VERSION = "1"; }

            // Runs after all reads because both helpers work on the raw session text.
            this.FormatDates();
            this.FormatTaux();
        }

        /// <summary>
        /// Only values of exactly 8 characters are reshaped, split 2/2/4: "01021990" becomes
        /// "01/02/1990"; empty values and other lengths, including an already formatted
        /// 10-character date, pass unchanged.
        /// </summary>
        private void FormatDates()
        {
            if (this.CS_ASSURE_DATENAISSANCE.Length == 8)
                this.CS_ASSURE_DATENAISSANCE = $"{this.CS_ASSURE_DATENAISSANCE.Substring(0, 2)}/{this.CS_ASSURE_DATENAISSANCE.Substring(2, 2)}/{this.CS_ASSURE_DATENAISSANCE.Substring(4, 4)}";
            if (this.CS_DROITS_DATEFIN.Length == 8)
                this.CS_DROITS_DATEFIN = $"{this.CS_DROITS_DATEFIN.Substring(0, 2)}/{this.CS_DROITS_DATEFIN.Substring(2, 2)}/{this.CS_DROITS_DATEFIN.Substring(4, 4)}";
            if (this.CS_MUTUELLE_DATEFIN.Length == 8)
                this.CS_MUTUELLE_DATEFIN = $"{this.CS_MUTUELLE_DATEFIN.Substring(0, 2)}/{this.CS_MUTUELLE_DATEFIN.Substring(2, 2)}/{this.CS_MUTUELLE_DATEFIN.Substring(4, 4)}";
        }

        /// <summary>
        /// Compares the trimmed code, so " 1" still maps to "80 %"; "2" maps to "100 %", and any
        /// other code leaves CS_DROITS_TAUX2 empty from the reset.
        /// </summary>
        private void FormatTaux()
        {
            if (this.CS_DROITS_TAUX.Trim() == "1") this.CS_DROITS_TAUX2 = "80 %";
            else if (this.CS_DROITS_TAUX.Trim() == "2") this.CS_DROITS_TAUX2 = "100 %";
        }
    }
}
