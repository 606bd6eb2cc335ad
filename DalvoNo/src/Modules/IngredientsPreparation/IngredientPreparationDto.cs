/*
 * List row for preparation ingredients with a Guid key. BindableBase lets the view model observe
 * Actif changes, while the other properties are plain auto-properties that raise no notifications.
 * FabricantNom is copied in at projection time.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Models.Enums;
using System;

namespace DalvoNo.Modules.IngredientsPreparation;

public class IngredientPreparationDto : BindableBase, IPKable<Guid>
{
    public Guid Id { get; set; }

    /// <summary>
    /// Defaults to true; SetProperty raises PropertyChanged only when the value actually changes.
    /// </summary>
    private bool _actif = true;
    public bool Actif
    {
        get => _actif;
        set => SetProperty(ref _actif, value);
    }

    public string? NomCommercial { get; set; }
    public string? CodeBarre { get; set; }
    public string? FormuleChimique { get; set; }

    public int? FabricantId { get; set; }
    public string? FabricantNom { get; set; }

    public FormePhysique FormePhysique { get; set; }
    public UniteMesure UniteMesure { get; set; }
}
