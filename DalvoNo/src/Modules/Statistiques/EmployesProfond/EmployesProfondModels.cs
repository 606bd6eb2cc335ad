/*
 * Row types for the team analysis screens. Each holds raw amounts and counts filled by the
 * repository, plus read-only properties that compute totals, percentages and display strings on
 * every read. Each percentage returns 0 when its denominator is not positive. BarWidth is a plain
 * settable value that the type does not compute.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Navigation;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Synthese;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using Prism.Ioc;
using DalvoNo.Core.Security.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.EmployesProfond;

public class MatriceEmploye
{
    public string Employe { get; set; } = "";
    public decimal CaMedicament { get; set; }
    public decimal CaParapharmacie { get; set; }
    public decimal CaIngredient { get; set; }
    public decimal CaTotal => CaMedicament + CaParapharmacie + CaIngredient;
    /// <summary>
    /// The division is done in decimal, then cast to double; e.g. 200 parapharmacie out of 1000
    /// total gives 20, shown as "20 %".
    /// </summary>
    public double PartParapharmacie => CaTotal > 0 ? (double)(CaParapharmacie / CaTotal) * 100 : 0;

    public string CaMedicamentStr => $"{CaMedicament:N0}";
    public string CaParapharmacieStr => $"{CaParapharmacie:N0}";
    public string CaIngredientStr => $"{CaIngredient:N0}";
    public string CaTotalStr => $"{CaTotal:N0}";
    public string PartParaStr => $"{PartParapharmacie:0.#} %";
}

public class HeureStat
{
    public int Heure { get; set; }
    public decimal CA { get; set; }
    public int NbVentes { get; set; }
    public double BarWidth { get; set; }

    public string HeureStr => $"{Heure:00}h";
    public string CaStr => $"{CA:N0}";
    public string NbVentesStr => $"{NbVentes:N0}";
}

public class EmployeBarre
{
    public int EmployeId { get; set; }
    public string Employe { get; set; } = "";
    public decimal Valeur { get; set; }
    public decimal ValeurSecondaire { get; set; }
    public double BarWidth { get; set; }

    /// <summary>
    /// Share of Valeur in ValeurSecondaire, e.g. 30 over 120 gives 25.
    /// </summary>
    public double Taux => ValeurSecondaire > 0 ? (double)(Valeur / ValeurSecondaire) * 100 : 0;

    public string ValeurStr => $"{Valeur:N0}";
    public string ValeurSecondaireStr => $"{ValeurSecondaire:N0}";
    public string TauxStr => $"{Taux:0.#} %";
}

public class ProchePeremptionEmploye
{
    public int EmployeId { get; set; }
    public string Employe { get; set; } = "";
    public decimal CaTotal { get; set; }
    public int NbLignes { get; set; }
    public List<ProchePeremptionLigne> Produits { get; set; } = new();
    public double BarWidth { get; set; }

    public string CaTotalStr => $"{CaTotal:N0} DA";
    public string NbLignesStr => $"{NbLignes:N0} ligne(s)";
    public string EnteteStr => $"{Employe} — {CaTotalStr} · {NbLignesStr}";
}

public class ProchePeremptionLigne
{
    public string Produit { get; set; } = "";
    public string? Lot { get; set; }
    public DateTime Expiration { get; set; }
    public DateTime DateVente { get; set; }
    public int JoursAvantPeremption { get; set; }
    public decimal Quantite { get; set; }
    public decimal CA { get; set; }

    public string ExpirationStr => Expiration.ToString("dd/MM/yyyy");
    public string DateVenteStr => DateVente.ToString("dd/MM/yyyy");
    /// <summary>
    /// 5 gives "J-5" and 0 gives "J-0"; -3 gives "périmé (-3 j)", keeping the minus sign.
    /// </summary>
    public string JoursStr => JoursAvantPeremption >= 0 ? $"J-{JoursAvantPeremption}" : $"périmé ({JoursAvantPeremption} j)";
    public string QuantiteStr => $"{Quantite:0.##}";
    public string CaStr => $"{CA:N0}";
    public bool EtaitPerime => JoursAvantPeremption < 0;
}

public class CrossSellEmploye
{
    public string Employe { get; set; } = "";
    public int NbVentes { get; set; }
    public int NbMixtes { get; set; }
    /// <summary>
    /// NbMixtes is cast to double before dividing to avoid integer division, e.g. 3 mixed out of 8
    /// sales gives 37.5, shown as "37.5 %".
    /// </summary>
    public double TauxCrossSell => NbVentes > 0 ? (double)NbMixtes / NbVentes * 100 : 0;

    public string NbVentesStr => $"{NbVentes:N0}";
    public string NbMixtesStr => $"{NbMixtes:N0}";
    public string TauxStr => $"{TauxCrossSell:0.#} %";
}
