/*
 * Holds one treatment entry, addressed by ALD index and treatment index, with a name, quantity and
 * duration. Lire_TRAIT stores the ALD index first. It then resets the fields and may prefill them
 * from VirtualCard.xml via setDefaultValues. Finally it overwrites each field from LireDonneeAS
 * keys such as "CS.ALD1.TRAIT2.NOM".
 */
using APICNAS;
using System.Windows.Forms;
using System.IO;

 public class TRAIT
 {
     public int CS_ALD { get; set; }
     public string CS_ALD_TRAIT_NOM { get; set; }
     public string CS_ALD_TRAIT_QUANTITE { get; set; }
     public string CS_ALD_TRAIT_DUREE { get; set; }

     /// <summary>
     /// CS_ALD is left alone here because Lire_TRAIT sets it just before this call.
     /// </summary>
     private void setDefaultValues(int affection, int trait)
     {
        
         this.CS_ALD_TRAIT_NOM = "";
         this.CS_ALD_TRAIT_QUANTITE = "";
         this.CS_ALD_TRAIT_DUREE = "";


         XML nouvelleXml = new XML();

         string fichier_xml = System.IO.Directory.GetCurrentDirectory() + @"\VirtualCard.xml";

         if (!File.Exists(fichier_xml)) return;

         string[] contenu_xml = File.ReadAllLines(fichier_xml);

         if (contenu_xml.Length != 0)
         {
             if (nouvelleXml.getElementValue("VIRTUALCARD", fichier_xml) == "1") //si carte virtuelle donc les valeurs issues du XML
             {
                 // The XML keys join both indexes, so affection 1 and trait 2 read
                 // "CS_ALD1_TRAIT2_NOM".
                 this.CS_ALD_TRAIT_NOM = nouvelleXml.getElementValue("CS_ALD" + affection + "_TRAIT" + trait + "_NOM", fichier_xml);
                 this.CS_ALD_TRAIT_QUANTITE = nouvelleXml.getElementValue("CS_ALD" + affection + "_TRAIT" + trait + "_QUANTITE", fichier_xml);
                 this.CS_ALD_TRAIT_DUREE = nouvelleXml.getElementValue("CS_ALD" + affection + "_TRAIT" + trait + "_DUREE", fichier_xml);
             }
         }
     }
     internal void Lire_TRAIT(Session session, int affection, int trait)
     {

         this.CS_ALD = affection;
          this.setDefaultValues(affection, trait);
          // Each field is read on its own. A failure keeps the prefilled or empty value, and
          // values are stored unformatted.
          try
          {
              this.CS_ALD_TRAIT_NOM = session.LireDonneeAS("CS.ALD" + affection + ".TRAIT" + trait + ".NOM").ToString();
          }
          catch
          {
          }
          try
          {
              this.CS_ALD_TRAIT_QUANTITE = session.LireDonneeAS("CS.ALD" + affection + ".TRAIT" + trait + ".QUANTITE").ToString();
          }
          catch
          {
          }
          try
          {
              this.CS_ALD_TRAIT_DUREE = session.LireDonneeAS("CS.ALD" + affection + ".TRAIT" + trait + ".DUREE").ToString();
          }
          catch
          {
          }
     }
 } 
