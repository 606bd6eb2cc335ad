/*
 * Row types for per-supplier sales statistics: one holds a supplier's totals with display strings.
 * The other holds one supplier's figures for a single year and month, and derives its margin
 * instead of storing it.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Prism.Commands;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Shared;

namespace DalvoNo.Modules.Statistiques;

public sealed class VenteFournisseurRow
{
    public Guid FournisseurId { get; set; }
    public string Fournisseur { get; set; }
    public decimal CA { get; set; }
    public decimal CoutAchat { get; set; }
    public decimal Marge { get; set; }
    public decimal Unites { get; set; }
    public int NbVentes { get; set; }
    public double Pct { get; set; }
    public double BarWidth { get; set; }
    public bool EstAutres { get; set; }

    /// <summary>
    /// Pct prints with at most one decimal, so 12.0 shows as "12 %" and 12.46 as "12.5 %".
    /// </summary>
    public string PctStr => $"{Pct:0.#} %";
    public string CaStr => $"{CA:N2}";
    public string CoutAchatStr => $"{CoutAchat:N2}";
    public string MargeStr => $"{Marge:N2}";
}

public sealed class VenteFournisseurMoisRow
{
    public Guid FournisseurId { get; set; }
    public string Fournisseur { get; set; }
    public int Annee { get; set; }
    public int Mois { get; set; }
    public decimal CA { get; set; }
    public decimal CoutAchat { get; set; }
    /// <summary>
    /// Computed on read, so CA 500 and CoutAchat 320 give 180. Unlike VenteFournisseurRow.Marge, it
    /// cannot be set.
    /// </summary>
    public decimal Marge => CA - CoutAchat;
}
