/*
 * Extends the product model with a chemical formula, physical form, unit and optional manufacturer
 * id; these four values notify through the inherited SetProperty, while FabricantNav is a plain
 * auto-property whose writes raise no notification.
 */
using DalvoNo.Models.Enums;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Models;

public class IngredientPreparationSet : ProduitSet {
    private string formuleChimique;
    private int? fabricantId;
    private FormePhysique formePhysique;
    private UniteMesure uniteMesure;

    public string FormuleChimique {
        get => formuleChimique;
        set => SetProperty(ref formuleChimique,value);
    }
    public int? FabricantId { 
        get => fabricantId; 
        set => SetProperty(ref fabricantId,value);
    }
    public virtual Fabricant? FabricantNav { get; set; }
    public FormePhysique FormePhysique {
        get => formePhysique; 
        set => SetProperty(ref formePhysique, value); 
    }
    public UniteMesure UniteMesure {
        get => uniteMesure;
        set => SetProperty(ref uniteMesure, value);
    }
    }
