/*
 * Plain result object with a success flag, an error message, beneficiary identity and address
 * fields, and a reader name; nothing here fills or checks them.
 */
using System.Windows.Forms;

  
using System.IO.Ports;
  

    public class ChifaData
    {
        
        #region Propriété

          public bool Success { get; set; }
          public string ErrorMessage { get; set; }
        // BENEFICIARE INFO
         
         public string NSS { get; set; }
         public string Nom { get; set; }
         public string Prenom { get; set; }
         public string DateNaissance { get; set; }
         public string Adresse { get; set; }
         
     // READER INFO
         public string ReaderName { get; set; }

        #endregion

    }
