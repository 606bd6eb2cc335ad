/*
 * Describes one reported missing product; its id, ordered flag and order date default to 0, false
 * and null when omitted.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile;

public record ProduitManquantDto(
    string  Produit,
    int     Qte,
    string  Commentaire,
    DateTime DateSignalement,
    int     Id            = 0,
    bool    EstCommande   = false,
    DateTime? DateCommande = null);
