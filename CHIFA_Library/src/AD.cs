/*
 * Holds one numbered AD entry (index i) read from a card session, with every field kept as a
 * string. Lire_AD first resets all fields through setDefaultValues. When VirtualCard.xml in the
 * working directory has VIRTUALCARD set to "1", that call also prefills some fields from the file.
 * Lire_AD then overwrites the fields one by one from session.LireDonneeAS, using keys built as
 * "CS.AD.<FIELD>.AD" + i. In both paths, eight-character dates get slashes and the rate code is
 * mapped to a percentage label. Lire_DateFinDroit rereads only the end date.
 */
using System;
using APICNAS;
using System.Windows.Forms;
using System.IO;

public class AD
    {
        public string CS_AD_RANG_AD {
            get;
            set;
        }

        public string CS_AD_NOMLA_AD {
            get;
            set;
        }

        public string CS_AD_PRENOMLA_AD {
            get;
            set;
        }

        public string CS_AD_DATENAISSANCE_AD {
            get;
            set;
        }

        /// <summary>
        /// This is the raw rate code. CS_AD_TAUX2_AD holds its label: "80 %" for "1" and "100 %"
        /// for "2". For any other code the label keeps its earlier value.
        /// </summary>
        public string CS_AD_TAUX_AD {
            get;
            set;
        }

        public string CS_AD_DATEFIN_AD {
            get;
            set;
        }

        public string CS_AD_TAUX2_AD {
            get;
            set;
        }
        public string CS_AD_NUM_AD {
            get;
            set;
        }
        public string CS_AD_SEXE_AD {
            get;
            set;
        }
        public string CS_AD_NIN_AD {
            get;
            set;
        }
        public string CS_AD_NATIONNALITE_AD { get; set; }
        public string CS_AD_CATEGORIE_AD { get; set; }
        public string CS_AD_PRESUME_AD { get; set; }

        /// <summary>
        /// Empties all thirteen fields so nothing from an earlier read survives. Only for a virtual
        /// card, it then loads six of them from XML keys that end with the index; for example, i =
        /// 2 reads "CS_AD_NOMLA_AD2". NATIONNALITE, CATEGORIE and PRESUME are set nowhere else in
        /// this class, so they always end up "".
        /// </summary>
        private void setDefaultValues(int i)
        {
            this.CS_AD_RANG_AD = "";
            this.CS_AD_NOMLA_AD = "";
            this.CS_AD_PRENOMLA_AD = "";
            this.CS_AD_DATENAISSANCE_AD = "";
            this.CS_AD_TAUX_AD = "";
            this.CS_AD_DATEFIN_AD = "";
            this.CS_AD_TAUX2_AD = "";
            this.CS_AD_NUM_AD = "";
            this.CS_AD_SEXE_AD = "";
            this.CS_AD_NIN_AD = "";
            this.CS_AD_NATIONNALITE_AD = "";
            this.CS_AD_CATEGORIE_AD = "";
            this.CS_AD_PRESUME_AD = "";

            XML nouvelleXml = new XML();

            string fichier_xml = System.IO.Directory.GetCurrentDirectory() + @"\VirtualCard.xml";

            // Without the file, the fields stay empty and only the session values fill them.
            if (!File.Exists(fichier_xml)) return;

            // The lines are used only to skip an empty file. Each getElementValue call reopens and
            // scans the file by itself.
            string[] contenu_xml = File.ReadAllLines(fichier_xml);

            if (contenu_xml.Length != 0)
            {
                // Any other value, including "" when the element is missing, leaves the fields
                // empty.
                if (nouvelleXml.getElementValue("VIRTUALCARD", fichier_xml) == "1") //si carte virtuelle donc les valeurs issues du XML
                {
                    this.CS_AD_RANG_AD = nouvelleXml.getElementValue("CS_AD_RANG_AD" + i, fichier_xml);
                    this.CS_AD_NOMLA_AD = nouvelleXml.getElementValue("CS_AD_NOMLA_AD" + i, fichier_xml);
                    this.CS_AD_PRENOMLA_AD = nouvelleXml.getElementValue("CS_AD_PRENOMLA_AD" + i, fichier_xml);
                    this.CS_AD_DATENAISSANCE_AD = nouvelleXml.getElementValue("CS_AD_DATENAISSANCE_AD" + i, fichier_xml);
                    this.CS_AD_TAUX_AD = nouvelleXml.getElementValue("CS_AD_TAUX_AD" + i, fichier_xml);
                    this.CS_AD_DATEFIN_AD = nouvelleXml.getElementValue("CS_AD_DATEFIN_AD" + i, fichier_xml);
                    this.CS_AD_NUM_AD = i.ToString();
                    // Eight-character dates are split 2/2/4, so "01021990" becomes "01/02/1990".
                    // Any other length is kept as read.
                    if (CS_AD_DATENAISSANCE_AD.Length == 8)
                    {
                        this.CS_AD_DATENAISSANCE_AD = this.CS_AD_DATENAISSANCE_AD.Substring(0, 2) + "/" + this.CS_AD_DATENAISSANCE_AD.Substring(2, 2) + "/" + this.CS_AD_DATENAISSANCE_AD.Substring(4, 4);
                    }
                    if (CS_AD_TAUX_AD.Trim() == "1")
                    {
                        this.CS_AD_TAUX2_AD = "80 %";
                    }
                    else if (CS_AD_TAUX_AD.Trim() == "2")
                    {
                        this.CS_AD_TAUX2_AD = "100 %";
                    }
                    if (CS_AD_DATEFIN_AD.Length == 8)
                    {
                        this.CS_AD_DATEFIN_AD = this.CS_AD_DATEFIN_AD.Substring(0, 2) + "/" + this.CS_AD_DATEFIN_AD.Substring(2, 2) + "/" + this.CS_AD_DATEFIN_AD.Substring(4, 4);
                    }

                }
            }
        }

        /// <summary>
        /// Reads only the end date for index i. If the read or ToString throws, the error is
        /// swallowed and the property's current value is returned. On a fresh instance that value
        /// is null.
        /// </summary>
        public string Lire_DateFinDroit(Session session, int i)
        {

            try
            {
                this.CS_AD_DATEFIN_AD = session.LireDonneeAS("CS.AD.DATEFIN.AD" + i).ToString();
                if (CS_AD_DATEFIN_AD.Length == 8)
                {
                    this.CS_AD_DATEFIN_AD = this.CS_AD_DATEFIN_AD.Substring(0, 2) + "/" + this.CS_AD_DATEFIN_AD.Substring(2, 2) + "/" + this.CS_AD_DATEFIN_AD.Substring(4, 4);
                }
            }
            catch
            {
            }

            return (this.CS_AD_DATEFIN_AD);

        }

        /// <summary>
        /// Session values override the virtual-card prefill field by field. A failed read keeps the
        /// prefilled or empty value.
        /// </summary>
        internal void Lire_AD(Session session, int i)
        {
            this.setDefaultValues(i);
            try
            {
                this.CS_AD_NUM_AD = i.ToString();
            }
            catch
            {

                return;
            }
            // The rank works as the presence test. If it cannot be read, the method stops and
            // every later field keeps its prefill.
            try
            {
                this.CS_AD_RANG_AD = session.LireDonneeAS("CS.AD.RANG.AD" + i).ToString();
            }
            catch
            {

                return;
            }
            // A blank rank means there is no entry at this index, so the remaining keys are not
            // queried.
            if (this.CS_AD_RANG_AD == null || this.CS_AD_RANG_AD.Trim().Length == 0)
            {
                return;
            }
            try
            {
                this.CS_AD_NOMLA_AD = session.LireDonneeAS("CS.AD.NOMLA.AD" + i).ToString();
            }
            catch
            {

            }
            try
            {
                this.CS_AD_PRENOMLA_AD = session.LireDonneeAS("CS.AD.PRENOMLA.AD" + i).ToString();
            }
            catch
            {
            }
            try
            {

                this.CS_AD_DATENAISSANCE_AD = session.LireDonneeAS("CS.AD.DATENAISSANCE.AD" + i).ToString();

                if (CS_AD_DATENAISSANCE_AD.Length == 8)
                {
                    this.CS_AD_DATENAISSANCE_AD = this.CS_AD_DATENAISSANCE_AD.Substring(0, 2) + "/" + this.CS_AD_DATENAISSANCE_AD.Substring(2, 2) + "/" + this.CS_AD_DATENAISSANCE_AD.Substring(4, 4);
                }
            }
            catch
            {
            }
            try
            {
                // TAUX2 changes only when the code is "1" or "2"; otherwise it keeps what
                // setDefaultValues left.
                this.CS_AD_TAUX_AD = session.LireDonneeAS("CS.AD.TAUX.AD" + i).ToString();
                if (CS_AD_TAUX_AD.Trim() == "1")
                {
                    this.CS_AD_TAUX2_AD = "80 %";
                }
                else if (CS_AD_TAUX_AD.Trim() == "2")
                {
                    this.CS_AD_TAUX2_AD = "100 %";
                }
            }
            catch
            {
            }
            try
            {

                this.CS_AD_DATEFIN_AD = session.LireDonneeAS("CS.AD.DATEFIN.AD" + i).ToString();
                if (CS_AD_DATEFIN_AD.Length == 8)
                {
                    this.CS_AD_DATEFIN_AD = this.CS_AD_DATEFIN_AD.Substring(0, 2) + "/" + this.CS_AD_DATEFIN_AD.Substring(2, 2) + "/" + this.CS_AD_DATEFIN_AD.Substring(4, 4);
                }
            }
            catch
            {
            }
            // Unlike the other optional fields, a failure reading the sex ends the method, so NIN
            // keeps its default.
            try
            {
                this.CS_AD_SEXE_AD = session.LireDonneeAS("CS.AD.SEXE.AD" + i).ToString();
            }
            catch
            {
                return;
            }
            try
            {
                this.CS_AD_NIN_AD = session.LireDonneeAS("CS.AD.NIN.AD" + i).ToString();
            }
            catch
            {
            }
        }
    }
