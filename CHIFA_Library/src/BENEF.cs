/*
 * Holds the card's single beneficiary record, with every field kept as a string. Lire_BENEF
 * empties all nine fields, then reads each one through session.LireDonneeAS with a fixed
 * "CS.BENEFICIAIRE.<FIELD>" key. The number acts as a gate: the other fields are read only when it
 * is readable and not blank. Unlike AD, AFFECTION and TRAIT, there is no VirtualCard.xml prefill.
 */
using System;
using APICNAS;
using System.Windows.Forms;

public class BENEF
 {
     public string CS_BENEFICIAIRE_NUMERO { get; set; }
     public string CS_BENEFICIAIRE_NOMLA { get; set; }
     public string CS_BENEFICIAIRE_PRENOMLA { get; set; }
     public string CS_BENEFICIAIRE_DATENAISSANCE { get; set; }
     public string CS_BENEFICIAIRE_NOMAR { get; set; }
     public string CS_BENEFICIAIRE_PRENOMAR { get; set; }
     public string CS_BENEFICIAIRE_ADRESSE { get; set; }
     public string CS_BENEFICIAIRE_SEXE { get; set; }
     public string CS_BENEFICIAIRE_NIN { get; set; }

     /// <summary>
     /// Clearing first means a reused instance never keeps values from a previous card when a later
     /// read fails.
     /// </summary>
     private void setDefaultValues()
     {
         this.CS_BENEFICIAIRE_NUMERO = "";
         this.CS_BENEFICIAIRE_NOMLA = "";
         this.CS_BENEFICIAIRE_PRENOMLA = "";
         this.CS_BENEFICIAIRE_DATENAISSANCE = "";
         this.CS_BENEFICIAIRE_NOMAR = "";
         this.CS_BENEFICIAIRE_PRENOMAR = "";
         this.CS_BENEFICIAIRE_ADRESSE = "";
         this.CS_BENEFICIAIRE_SEXE = "";
         this.CS_BENEFICIAIRE_NIN = "";
       
     }
     internal void Lire_BENEF(Session session)
     {

          this.setDefaultValues();

          // A failed number read returns at once and leaves all fields empty.
          try
          {
              this.CS_BENEFICIAIRE_NUMERO = session.LireDonneeAS("CS.BENEFICIAIRE.NUMERO").ToString();
          }
          catch
          {
              return;
          }
          // A blank number also stops here, so the other eight fields stay "".
          if (this.CS_BENEFICIAIRE_NUMERO == null || this.CS_BENEFICIAIRE_NUMERO.Trim().Length == 0)
          {
              return;
          }
          // Each remaining field can fail on its own: an exception keeps that field empty and
          // reading goes on.
          try
          {
              this.CS_BENEFICIAIRE_NOMLA = session.LireDonneeAS("CS.BENEFICIAIRE.NOMLA").ToString();
          }
          catch
          {
          }

          try
          {
              this.CS_BENEFICIAIRE_PRENOMLA = session.LireDonneeAS("CS.BENEFICIAIRE.PRENOMLA").ToString();
          }
          catch
          {
          }
          try
          {

              this.CS_BENEFICIAIRE_DATENAISSANCE = session.LireDonneeAS("CS.BENEFICIAIRE.DATENAISSANCE").ToString();

              // Eight-character birth dates get slashes after the second and fourth characters, so
              // "15071985" becomes "15/07/1985". Other lengths are kept as read.
              if(CS_BENEFICIAIRE_DATENAISSANCE.Length == 8)
              {
                  this.CS_BENEFICIAIRE_DATENAISSANCE = this.CS_BENEFICIAIRE_DATENAISSANCE.Substring(0, 2) + "/" + this.CS_BENEFICIAIRE_DATENAISSANCE.Substring(2, 2) + "/" + this.CS_BENEFICIAIRE_DATENAISSANCE.Substring(4, 4);
              }
          }
          catch
          {
          }
          try
          {
              this.CS_BENEFICIAIRE_NOMAR = session.LireDonneeAS("CS.BENEFICIAIRE.NOMAR").ToString();
          }
          catch
          {
          }
          try
          {
              this.CS_BENEFICIAIRE_PRENOMAR = session.LireDonneeAS("CS.BENEFICIAIRE.PRENOMAR").ToString();
          }
          catch
          {
          }

          try
          {
              this.CS_BENEFICIAIRE_ADRESSE = session.LireDonneeAS("CS.BENEFICIAIRE.ADRESSE").ToString();
          }
          catch
          {
          }
          try
          {
              this.CS_BENEFICIAIRE_SEXE = session.LireDonneeAS("CS.BENEFICIAIRE.SEXE").ToString();
          }
          catch
          {
          }
          try
          {
              this.CS_BENEFICIAIRE_NIN = session.LireDonneeAS("CS.BENEFICIAIRE.NIN").ToString();
          }
          catch
          {
          }
     }
 } 
