/*
 * Data holders for a CA breakdown result: a CNAS markup amount, titled groups of lines, a flat
 * list of per-supplier lines, and pending-instance and UG figures. Each line derives its margin
 * and two-decimal display strings from its two amounts, so only CA and Achat need setting.
 */
using System.Collections.Generic;
using DalvoNo.Modules.Statistiques.Shared;

namespace DalvoNo.Modules.Statistiques.Details;

public class CaDetailResult
{
    public decimal MajorationCnas { get; set; }
    public string MajorationCnasStr => $"{MajorationCnas:N2}";
    /// <summary>
    /// Groupes holds titled sections, while Fournisseurs is a separate flat list of lines; both
    /// start empty, never null.
    /// </summary>
    public List<CaDetailGroupe> Groupes { get; set; } = new();
    public List<CaDetailLigne> Fournisseurs { get; set; } = new();
    public InstancesEnAttenteCa InstancesEnAttente { get; set; } = new();
    public UgVendues UgVendues { get; set; } = new();
}

public class CaDetailGroupe
{
    public string Titre { get; set; }
    public List<CaDetailLigne> Lignes { get; set; } = new();
}

public class CaDetailLigne
{
    public string Libelle { get; set; }
    public decimal CA { get; set; }
    public decimal Achat { get; set; }
    public bool IsTotal { get; set; }

    // Bénéfice (marge) = CA - Achat.
    public decimal Benefice => CA - Achat;

    /// <summary>
    /// N2 formats with two decimals and group separators under the current culture, e.g. 1234.5
    /// becomes "1 234,50" with a French culture.
    /// </summary>
    public string CaStr => $"{CA:N2}";
    public string AchatStr => $"{Achat:N2}";
    public string BeneficeStr => $"{Benefice:N2}";
}
