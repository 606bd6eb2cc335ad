/*
 * Holds one numbered ALD entry (index i) read from a card session: its name, start date and end
 * date. Lire_AFFECTION resets the fields via setDefaultValues, which may prefill the name and end
 * date from VirtualCard.xml. It then reads the name through LireDonneeAS. If that read raises
 * APICNASException, it falls back to parsing the raw ALD-1 to ALD-3 transparent file through
 * ReadTransparentFile. After that it reads the two dates.
 */
using System;
using APICNAS;
using System.Windows.Forms;
using System.IO;

public class AFFECTION
 {
     public string CS_ALD { 
        get; 
        set; 
    }

     public string CS_ALD_NOM { 
        get;
        set;
    }

     public string CS_ALD_DATEDEBUT { 
        get;
        set;
     }

     public string CS_ALD_DATEFIN { 
         get;
         set;
     }

     public string CS_ALD_NOM2 { get; set; }

     /// <summary>
     /// CS_ALD is not reset here; Lire_AFFECTION sets it itself. The XML keys put the index in the
     /// middle, so i = 3 reads "CS_ALD3_NOM".
     /// </summary>
     private void setDefaultValues(int i)
     {
         this.CS_ALD_NOM = "";
         this.CS_ALD_NOM2 = "";
         this.CS_ALD_DATEDEBUT = "";
         this.CS_ALD_DATEFIN = "";

         XML nouvelleXml = new XML();

         string fichier_xml = System.IO.Directory.GetCurrentDirectory() + @"\VirtualCard.xml";

         if (!File.Exists(fichier_xml)) return; 

         string[] contenu_xml = File.ReadAllLines(fichier_xml);

         if (contenu_xml.Length != 0)
         {
             if (nouvelleXml.getElementValue("VIRTUALCARD", fichier_xml) == "1") //si carte virtuelle donc les valeurs issues du XML
             {
                 this.CS_ALD_NOM = nouvelleXml.getElementValue("CS_ALD" + i + "_NOM", fichier_xml);
                 this.CS_ALD_DATEFIN = nouvelleXml.getElementValue("CS_ALD" + i + "_DATEFIN", fichier_xml);
             }
         }
     }

     /// <summary>
     /// Returns the file's bytes as an uppercase hex string. It returns null when the session is
     /// null, when it is not of type CPS, or when the read throws.
     /// </summary>
     public string ReadTransparentFile(string fileName,Session session)
     {
     string retour = null;
     try
     { 
          if (session != null && session.Type == TypeSession.CPS)
          {
          retour = Utils.ByteArrayToString(session.ReadTransparentFile(fileName));
          }
        }
          catch {  }
          
         return retour;
     }
      

     internal void Lire_AFFECTION(Session session, int i)
     {
          this.setDefaultValues(i);
 

          this.CS_ALD = i.ToString();
          try
          {
              this.CS_ALD_NOM = session.LireDonneeAS("CS.ALD" + i + ".NOM").ToString();

             // A trimmed name longer than two characters is split. NOM2 keeps the full text and
             // NOM keeps the characters at positions 1 and 2, so "A12X" gives "12".
             if(this.CS_ALD_NOM !=null && this.CS_ALD_NOM.Trim().Length >2)
             {
                 this.CS_ALD_NOM2 = this.CS_ALD_NOM;
                 this.CS_ALD_NOM = this.CS_ALD_NOM.Substring(1,2);
             }

          }
          catch(APICNASException)
          {
              //faute de pouvoir lire le nom de l'affection depuis le référentiel on va le lire depuis les ficiher DF
              
              string contenu = "";
              // Only APICNASException leads to this fallback; any other exception leaves the
              // method.
              int tailleValeur = 0;
              // Indexes other than 1 to 3 match no case. contenu stays "" and the check below ends
              // the method.
              switch (i)
              {
                  case 1:
                      {
                          contenu = ReadTransparentFile("ALD-1", session);
                          // The hex text must start with this index's expected tag and carry the
                          // fixed marker at characters 8 to 11. Characters 12 to 15 give the value
                          // length in bytes, in hex, and the value starts at character 16. A
                          // length of "0005" selects 10 hex characters, which decode as 5 ASCII
                          // bytes. Any mismatch sets contenu to null.
                          if(contenu != null && contenu.StartsWith("7051") && contenu.Substring(8, 4).Equals("4041")) 
                          {
                              tailleValeur = System.Convert.ToInt32(contenu.Substring(12, 4), 16);
                              contenu = System.Text.Encoding.ASCII.GetString(Utils.StringToByteArray(contenu.Substring(16,tailleValeur*2)));
                          } else contenu = null;
                          break;
                      }

                  case 2:
                      {
                          contenu = ReadTransparentFile("ALD-2", session);
                          if (contenu != null && contenu.StartsWith("7052") && contenu.Substring(8, 4).Equals("404F"))
                          {
                              tailleValeur = System.Convert.ToInt32(contenu.Substring(12, 4), 16);
                              contenu = System.Text.Encoding.ASCII.GetString(Utils.StringToByteArray(contenu.Substring(16, tailleValeur * 2)));
                          } else contenu = null;
                          break;
                      }

                  case 3:
                      {
                          contenu = ReadTransparentFile("ALD-3", session);
                          if (contenu != null && contenu.StartsWith("7053") && contenu.Substring(8, 4).Equals("405D"))
                          {
                              tailleValeur = System.Convert.ToInt32(contenu.Substring(12, 4), 16);
                              contenu = System.Text.Encoding.ASCII.GetString(Utils.StringToByteArray(contenu.Substring(16, tailleValeur * 2)));
                          }
                          else contenu = null;
                          break;
                      }
              }
              // Without a readable name the method returns here, so the two dates are not read.
              if(contenu == null || contenu.Trim().Length == 0) return;
              this.CS_ALD_NOM2 = contenu;
              // The fallback name goes whole into both fields, unlike the two-character cut above.
              this.CS_ALD_NOM = contenu;


          }

          // The dates are stored as read, with no slash formatting, and each failure is ignored.
          try
          {
              this.CS_ALD_DATEDEBUT = session.LireDonneeAS("CS.ALD" + i + ".DATEDEBUT").ToString();
          }
          catch
          {
          }
          try
          {
              this.CS_ALD_DATEFIN = session.LireDonneeAS("CS.ALD" + i + ".DATEFIN").ToString();
          }
          catch
          {
          }



     }
} 
