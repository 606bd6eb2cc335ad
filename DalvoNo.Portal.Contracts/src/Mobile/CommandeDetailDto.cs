/*
 * Pairs one CommandeDto with its read-only list of LigneCommandeDto entries.
 */
using System.Collections.Generic;

namespace DalvoNo.Portal.Contracts.Mobile;

public record CommandeDetailDto(CommandeDto Commande, IReadOnlyList<LigneCommandeDto> Lignes);
