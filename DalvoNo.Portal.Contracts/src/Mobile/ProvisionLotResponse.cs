/*
 * Response record holding a read-only list of ProduitIdentifieDto entries.
 */
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

public record ProvisionLotResponse(
	IReadOnlyList<ProduitIdentifieDto> Produits
);
