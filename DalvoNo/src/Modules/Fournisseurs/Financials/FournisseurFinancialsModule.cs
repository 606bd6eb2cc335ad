/*
 * Prism module for the supplier financials screen; its OnInitialized does no work.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Core.Abstractions;
using DalvoNo.Modules.Principal;
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Financials;


public partial class FournisseurFinancialsModule : IModule
{
	public void OnInitialized(IContainerProvider containerProvider)
	{ }
}
