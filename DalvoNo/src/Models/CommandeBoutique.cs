using System;
using System.Text.Json;

namespace DalvoNo.Models
{
    /// <summary>Mode de remise demandé par le client. Filesystem-safe :
    /// "LIV"/"RET" servent aussi de base pour les numéros BC-LIV-* et BC-RET-*.</summary>
    public enum ModeRemiseBoutiqueLocal
    {
        /// <summary>
        /// The enum names appear verbatim in order numbers, so renaming a member changes the format
        /// of BC-LIV and BC-RET numbers.
        /// </summary>
        LIV = 0,
        RET = 1,
    }

    /// <summary>Ligne de commande native C# — miroir exact du CmdLigne côté PHP.</summary>
    public record LigneCommandeBoutique(Guid ProduitId, string LibelleSnapshot, decimal PrixSnapshot, int Qte);
}
