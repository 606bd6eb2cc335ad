using System.Windows;
using Prism.Mvvm;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>
/// Fabrique de l'éditeur d'une entité de la base CHIFA : la vue, avec son modèle de vue pour
/// DataContext, montrant l'entité donnée.
/// </summary>
public class EntityEditorFactory<T, TKey, TView, TViewModel>
    where TView : FrameworkElement, new()
    where TViewModel : EntityEditorViewModel<T>
{
    private readonly Func<TViewModel> _viewModelFactory;

    public EntityEditorFactory(Func<TViewModel> viewModelFactory)
    {
        _viewModelFactory = viewModelFactory;
    }

    public TView Creer(T entite)
    {
        var viewModel = _viewModelFactory();
        viewModel.Entity = entite;
        return new TView { DataContext = viewModel };
    }
}

/// <summary>Éditeur d'une entité à clé entière.</summary>
public class EntityEditorFactory<T, TView, TViewModel> : EntityEditorFactory<T, int, TView, TViewModel>
    where TView : FrameworkElement, new()
    where TViewModel : EntityEditorViewModel<T>
{
    public EntityEditorFactory(Func<TViewModel> viewModelFactory) : base(viewModelFactory)
    {
    }
}

/// <summary>Modèle de vue d'un éditeur : l'entité affichée (base CHIFA en lecture seule).</summary>
public class EntityEditorViewModel<T> : BindableBase
{
    private T? entity;

    public T? Entity
    {
        get => entity;
        set => SetProperty(ref entity, value);
    }
}

public class FactureEditorViewModel : EntityEditorViewModel<Models.Facture>;

public class FactureCmEditorViewModel : EntityEditorViewModel<Models.FactureCm>;

public class MedicamentEditorViewModel : EntityEditorViewModel<Models.Medicament>;
