using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

/// <summary>A reorder suggestion of the "Suggestion" table, read by the ordering centre.</summary>
public class Suggestion
{
    public Guid Id { get; set; }
    public Guid ProduitId { get; set; }
    public int? UserId { get; set; }
    public decimal Quantite { get; set; }
    public DateTime Date { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    [NotMapped]
    public ProduitSet Produit { get; set; } = new();
}

public class SuggestionSet : Suggestion { }
