/*
 * Holds one act record for beneficiary slot ad and act slot acte, read from an APICNAS session.
 * setDefaultValues clears every field. When a VirtualCard.xml flagged with VIRTUALCARD equal to
 * "1" is present, it also preloads the fields from that file. Lire_CONSO_AD then reads the date
 * first and stops if it is blank. Otherwise it overwrites each field whose session read succeeds
 * and keeps the preloaded value where a read throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using APICNAS;

namespace CHIFA_Library
{
    [ComVisible(true)]
    public class CONSO_AD
    {
        public string CS_ACTEAD_DATE_AD_ACTE { get; set; }
        public string CS_ACTEAD_CODEPS_AD_ACTE { get; set; }
        public string CS_ACTEAD_CODEACTE_AD_ACTE { get; set; }
        public string CS_ACTEAD_RISQUE_AD_ACTE { get; set; }
        public string CS_ACTEAD_QUANTITE_AD_ACTE { get; set; }
        public string CS_ACTEAD_MONTANT_AD_ACTE { get; set; }
        public string CS_ACTEAD_NUMFACTURE_AD_ACTE { get; set; }
        public string CS_ACTEAD_CODEBENEFICIARE_AD_ACTE { get; set; }

        /// <summary>
        /// XML element names are built from the indices: ad 2, acte 5 gives
        /// "CS_ACTEAD_DATE_AD2_ACTE5". Directory.GetCurrentDirectory is the process working
        /// directory, which need not be the executable's folder.
        /// </summary>
        private void setDefaultValues(int ad, int acte)
        {
            this.CS_ACTEAD_DATE_AD_ACTE = "";
            this.CS_ACTEAD_CODEPS_AD_ACTE = "";
            this.CS_ACTEAD_CODEACTE_AD_ACTE = "";
            this.CS_ACTEAD_RISQUE_AD_ACTE = "";
            this.CS_ACTEAD_QUANTITE_AD_ACTE = "";
            this.CS_ACTEAD_MONTANT_AD_ACTE = "";
            this.CS_ACTEAD_NUMFACTURE_AD_ACTE = "";
            this.CS_ACTEAD_CODEBENEFICIARE_AD_ACTE = "";
            XML xml = new XML();
            string path = Directory.GetCurrentDirectory() + "\\VirtualCard.xml";
            // The conditions short-circuit left to right, so the XML lookup only runs on a file
            // that exists and has at least one line.
            if (File.Exists(path) && File.ReadAllLines(path).Length != 0 && xml.getElementValue("VIRTUALCARD", path) == "1")
            {
                this.CS_ACTEAD_DATE_AD_ACTE = xml.getElementValue("CS_ACTEAD_DATE_AD" + ad.ToString() + "_ACTE" + acte.ToString(), path);
                this.CS_ACTEAD_CODEPS_AD_ACTE = xml.getElementValue("CS_ACTEAD_CODEPS_AD" + ad.ToString() + "_ACTE" + acte.ToString(), path);
                this.CS_ACTEAD_CODEACTE_AD_ACTE = xml.getElementValue("CS_ACTEAD_CODEACTE_AD" + ad.ToString() + "_ACTE" + acte.ToString(), path);
                this.CS_ACTEAD_RISQUE_AD_ACTE = xml.getElementValue("CS_ACTEAD_RISQUE_AD" + ad.ToString() + "_ACTE" + acte.ToString(), path);
                this.CS_ACTEAD_QUANTITE_AD_ACTE = xml.getElementValue("CS_ACTEAD_QUANTITE_AD" + ad.ToString() + "_ACTE" + acte.ToString(), path);
                this.CS_ACTEAD_MONTANT_AD_ACTE = xml.getElementValue("CS_ACTEAD_MONTANT_AD" + ad.ToString() + "_ACTE" + acte.ToString(), path);
                this.CS_ACTEAD_NUMFACTURE_AD_ACTE = xml.getElementValue("CS_ACTEAD_NUMFACTURE_AD" + ad.ToString() + "_ACTE" + acte.ToString(), path);
                this.CS_ACTEAD_CODEBENEFICIARE_AD_ACTE = xml.getElementValue("CS_ACTEAD_CODEBENEFICIARE_AD" + ad.ToString() + "_ACTE" + acte.ToString(), path);
            }
        }

        internal void Lire_CONSO_AD(APICNAS.Session session, int ad, int acte)
        {
            setDefaultValues(ad, acte);
            // Session keys use dots and the same indices: ad 2, acte 5 gives
            // "CS.ACTEAD.DATE.AD2.ACTE5". A null session makes this call throw, and the catch
            // turns that into an empty date.
            try { this.CS_ACTEAD_DATE_AD_ACTE = session.LireDonneeAS("CS.ACTEAD.DATE.AD" + ad.ToString() + ".ACTE" + acte.ToString()).ToString(); }
            catch { this.CS_ACTEAD_DATE_AD_ACTE = ""; }
            
            // A blank date marks an empty slot, so the other fields are not queried; callers can
            // test the date to know whether the slot holds an act.
            if (this.CS_ACTEAD_DATE_AD_ACTE == null || this.CS_ACTEAD_DATE_AD_ACTE.Trim().Length == 0) return;

            // The beneficiary code is read from the "AD" item of the act, key
            // "CS.ACTEAD.AD.AD2.ACTE5" for ad 2, acte 5.
            try { this.CS_ACTEAD_CODEBENEFICIARE_AD_ACTE = session.LireDonneeAS("CS.ACTEAD.AD.AD" + ad.ToString() + ".ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEAD_CODEPS_AD_ACTE = session.LireDonneeAS("CS.ACTEAD.CODEPS.AD" + ad.ToString() + ".ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEAD_CODEACTE_AD_ACTE = session.LireDonneeAS("CS.ACTEAD.CODEACTE.AD" + ad.ToString() + ".ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEAD_RISQUE_AD_ACTE = session.LireDonneeAS("CS.ACTEAD.RISQUE.AD" + ad.ToString() + ".ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEAD_QUANTITE_AD_ACTE = session.LireDonneeAS("CS.ACTEAD.QUANTITE.AD" + ad.ToString() + ".ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEAD_MONTANT_AD_ACTE = session.LireDonneeAS("CS.ACTEAD.MONTANT.AD" + ad.ToString() + ".ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEAD_NUMFACTURE_AD_ACTE = session.LireDonneeAS("CS.ACTEAD.NUMFACTURE.AD" + ad.ToString() + ".ACTE" + acte.ToString()).ToString(); } catch { }

            // Same 2/2/4 reshaping as AS.FormatDates: "15032024" becomes "15/03/2024"; other
            // lengths stay as read.
            if (this.CS_ACTEAD_DATE_AD_ACTE.Length == 8)
                this.CS_ACTEAD_DATE_AD_ACTE = $"{this.CS_ACTEAD_DATE_AD_ACTE.Substring(0, 2)}/{this.CS_ACTEAD_DATE_AD_ACTE.Substring(2, 2)}/{this.CS_ACTEAD_DATE_AD_ACTE.Substring(4, 4)}";
        }
    }
}
