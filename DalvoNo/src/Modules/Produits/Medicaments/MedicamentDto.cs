/*
 * A bindable data object for one medicine, keyed by a Guid Id to implement IPKable<Guid>. It holds
 * display names next to their numeric ids for DCI, form, maker and brand. Only Actif raises change
 * notifications; the other properties are plain auto-properties.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Medicaments;

public class MedicamentDto : BindableBase, IPKable<Guid>
{
    public Guid Id { get; set; }

    /// <summary>
    /// Defaults to true, so a new instance is active until told otherwise.
    /// </summary>
    bool _actif = true;
    /// <summary>
    /// SetProperty raises PropertyChanged only when the value actually changes, so bound controls
    /// refresh on real toggles only.
    /// </summary>
    public bool Actif { get => _actif; set => SetProperty(ref _actif, value); }

    public decimal QteStock { get; set; }

    public string NomCommercial { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string CodeBarre { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the strings initialised to string.Empty, Dosage, CodeCNAS, NumeroEnregistrement,
    /// Conditionnement, Pays and Generic start out null.
    /// </summary>
    public string Dosage { get; set; }
    public string DCINom { get; set; } = string.Empty;
    public string FormeNom { get; set; } = string.Empty;
    public int DCIId { get; set; }
    public int FormeId { get; set; }
    public string FabricantNom { get; set; } = string.Empty;
    /// <summary>
    /// Maker and brand ids are nullable, while DCIId and FormeId default to 0 when unset.
    /// </summary>
    public int? FabricantId { get; set; }
    public string NomMarqueNom { get; set; } = string.Empty;
    public int? NomMarqueId { get; set; }
    public string CodeCNAS { get; set; }
    public string NumeroEnregistrement { get; set; }
    public string Conditionnement { get; set; }
    public int NbrUnitesParConditionnement { get; set; }
    public decimal? TarifRef { get; set; }
    public decimal? TauxRemboursement { get; set; }
    public bool Remboursable { get; set; }
    public bool EstGenerique { get; set; }
    public string Pays { get; set; }

    public bool IsLocal { get; set; }
    public string Generic { get; set; }
}
