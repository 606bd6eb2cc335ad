/*
 * Rejects a line whose quantity is zero or negative, or whose ProduitId is the empty Guid.
 */
using FluentValidation;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.LigneEntrees;

public class LigneEntreeValidator : AbstractValidator<LigneEntreeSet>
{
    public LigneEntreeValidator()
    {
        RuleFor(l => l.Qte).Must(id => id > 0);
        RuleFor(l => l.ProduitId).Must(produitId => produitId != Guid.Empty);
    }
}
