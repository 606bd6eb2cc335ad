/*
 * Declares the Prism module for the ingredient preparation screens as a partial class implementing
 * IModule.
 */
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Models.Enums;
using System.Windows.Controls.Primitives;

namespace DalvoNo.Modules.IngredientsPreparation;

/// <summary>
/// Module hook with no startup work.
/// </summary>
public partial class IngredientsPreparationModule : IModule
{
    /// <summary>
    /// Prism calls this after the module's types are registered; the empty body runs nothing at
    /// that point.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
       
    }
}
