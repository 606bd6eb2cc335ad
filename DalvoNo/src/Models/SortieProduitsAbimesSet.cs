/*
 * Adds nothing to SortieSet of LigneSortieSet; only the distinct type sets it apart.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using BrinoVan.DomainModels.Models;

namespace DalvoNo.Models;

public class SortieProduitsAbimesSet : SortieSet<LigneSortieSet>
{
}
