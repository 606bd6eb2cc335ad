/*
 * Declares no members of its own: it is a SortieSet of LigneSortieSet told apart only by its type.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using BrinoVan.DomainModels.Models;

namespace DalvoNo.Models;

public class SortieProduitsPerimesSet : SortieSet<LigneSortieSet>
{
}
