/*
 * Holds one act record for act slot acte of the current beneficiary, read from an APICNAS session.
 * setDefaultValues clears every field and can preload them from a VirtualCard.xml flagged "1",
 * using the same file test as CONSO_AD. Lire_CONSO_BENEF then reads the date first and returns if
 * it is blank. Otherwise it fills the remaining fields one guarded read at a time and reshapes an
 * 8-character date.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using APICNAS;

namespace CHIFA_Library
{
    [ComVisible(true)]
    public class CONSO_BENEF
    {
        public string CS_ACTEBENEF_DATE_ACTE { get; set; }
        public string CS_ACTEBENEF_CODEPS_ACTE { get; set; }
        public string CS_ACTEBENEF_CODEACTE_ACTE { get; set; }
        public string CS_ACTEBENEF_RISQUE_ACTE { get; set; }
        public string CS_ACTEBENEF_QUANTITE_ACTE { get; set; }
        public string CS_ACTEBENEF_MONTANT_ACTE { get; set; }
        public string CS_ACTEBENEF_FACTURE_ACTE { get; set; }
        public string CS_ACTEBENEF_AD_ACTE { get; set; }

        /// <summary>
        /// With acte 3 the XML elements read are "CS_ACTEBENEF_DATE_ACTE3" and so on, so one
        /// VirtualCard.xml can hold several act slots.
        /// </summary>
        private void setDefaultValues(int acte)
        {
            this.CS_ACTEBENEF_DATE_ACTE = "";
            this.CS_ACTEBENEF_CODEPS_ACTE = "";
            this.CS_ACTEBENEF_CODEACTE_ACTE = "";
            this.CS_ACTEBENEF_RISQUE_ACTE = "";
            this.CS_ACTEBENEF_QUANTITE_ACTE = "";
            this.CS_ACTEBENEF_MONTANT_ACTE = "";
            this.CS_ACTEBENEF_FACTURE_ACTE = "";
            this.CS_ACTEBENEF_AD_ACTE = "";
            XML xml = new XML();
            string path = Directory.GetCurrentDirectory() + "\\VirtualCard.xml";
            if (File.Exists(path) && File.ReadAllLines(path).Length != 0 && xml.getElementValue("VIRTUALCARD", path) == "1")
            {
                this.CS_ACTEBENEF_DATE_ACTE = xml.getElementValue("CS_ACTEBENEF_DATE_ACTE" + acte.ToString(), path);
                this.CS_ACTEBENEF_CODEPS_ACTE = xml.getElementValue("CS_ACTEBENEF_CODEPS_ACTE" + acte.ToString(), path);
                this.CS_ACTEBENEF_CODEACTE_ACTE = xml.getElementValue("CS_ACTEBENEF_CODEACTE_ACTE" + acte.ToString(), path);
                this.CS_ACTEBENEF_RISQUE_ACTE = xml.getElementValue("CS_ACTEBENEF_RISQUE_ACTE" + acte.ToString(), path);
                this.CS_ACTEBENEF_QUANTITE_ACTE = xml.getElementValue("CS_ACTEBENEF_QUANTITE_ACTE" + acte.ToString(), path);
                this.CS_ACTEBENEF_MONTANT_ACTE = xml.getElementValue("CS_ACTEBENEF_MONTANT_ACTE" + acte.ToString(), path);
                this.CS_ACTEBENEF_FACTURE_ACTE = xml.getElementValue("CS_ACTEBENEF_FACTURE_ACTE" + acte.ToString(), path);
                this.CS_ACTEBENEF_AD_ACTE = xml.getElementValue("CS_ACTEBENEF_AD_ACTE" + acte.ToString(), path);
            }
        }

        internal void Lire_CONSO_BENEF(APICNAS.Session session, int acte)
        {
            setDefaultValues(acte);
            // Session key for acte 3 is "CS.ACTEBENEF.DATE.ACTE3"; a throwing read, including one
            // on a null session, replaces any preloaded date with empty.
            try { this.CS_ACTEBENEF_DATE_ACTE = session.LireDonneeAS("CS.ACTEBENEF.DATE.ACTE" + acte.ToString()).ToString(); }
            catch { this.CS_ACTEBENEF_DATE_ACTE = ""; }
            
            // A blank date means the slot holds no act, so the other keys are not queried.
            if (this.CS_ACTEBENEF_DATE_ACTE == null || this.CS_ACTEBENEF_DATE_ACTE.Trim().Length == 0) return;

            // A failed read here keeps whatever setDefaultValues left, either empty or the XML
            // value.
            try { this.CS_ACTEBENEF_AD_ACTE = session.LireDonneeAS("CS.ACTEBENEF.AD.ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEBENEF_CODEPS_ACTE = session.LireDonneeAS("CS.ACTEBENEF.CODEPS.ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEBENEF_CODEACTE_ACTE = session.LireDonneeAS("CS.ACTEBENEF.CODEACTE.ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEBENEF_RISQUE_ACTE = session.LireDonneeAS("CS.ACTEBENEF.RISQUE.ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEBENEF_QUANTITE_ACTE = session.LireDonneeAS("CS.ACTEBENEF.QUANTITE.ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEBENEF_MONTANT_ACTE = session.LireDonneeAS("CS.ACTEBENEF.MONTANT.ACTE" + acte.ToString()).ToString(); } catch { }
            try { this.CS_ACTEBENEF_FACTURE_ACTE = session.LireDonneeAS("CS.ACTEBENEF.FACTURE.ACTE" + acte.ToString()).ToString(); } catch { }

            // 8-character dates become 2/2/4 with slashes, e.g. "03042024" becomes "03/04/2024".
            if (this.CS_ACTEBENEF_DATE_ACTE.Length == 8)
                this.CS_ACTEBENEF_DATE_ACTE = $"{this.CS_ACTEBENEF_DATE_ACTE.Substring(0, 2)}/{this.CS_ACTEBENEF_DATE_ACTE.Substring(2, 2)}/{this.CS_ACTEBENEF_DATE_ACTE.Substring(4, 4)}";
        }
    }
}
