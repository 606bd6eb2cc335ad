/*
 * Reply giving one missing product's id, ordered flag and order date.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile;

public record ProduitManquantMarqueDto(int Id, bool EstCommande, DateTime? DateCommande);
