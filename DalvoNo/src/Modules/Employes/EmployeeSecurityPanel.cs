using DalvoNo.Models;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DalvoNo.Modules.Employes.Roles;

namespace DalvoNo.Modules.Employes
{
    /// <summary>Une case du panneau : une action d'une ressource, avec son
    /// état provisoire avant validation.</summary>
    public class PermissionActionUI : Prism.Mvvm.BindableBase
    {
        /// <summary>Droit concerné — clé de retour vers l'employé.</summary>
        public int PermissionId { get; set; }

        /// <summary>Libellé de l'action.</summary>
        public string Action { get; set; }

        private bool _coche;
        public bool Coche
        {
            get => _coche;
            // The callback fires only on a real change; setting the same value again triggers
            // nothing.
            set { if (SetProperty(ref _coche, value)) OnChanged?.Invoke(this, value); }
        }

        /// <summary>État du droit par rapport au rôle.</summary>
        private EtatDroit _etat;
        public EtatDroit Etat
        {
            get => _etat;
            private set
            {
                // The dependent display properties are raised only when the state actually
                // changes.
                if (!SetProperty(ref _etat, value)) return;
                RaisePropertyChanged(nameof(Marque));
                RaisePropertyChanged(nameof(InfoBulle));
                RaisePropertyChanged(nameof(EstException));
            }
        }

        /// <summary>Ce qu'il faut écrire à côté de la case.</summary>
        public string Marque => DroitsEffectifs.Marque(Etat);

        public string InfoBulle => DroitsEffectifs.Libelle(Etat);

        /// <summary>Le droit s'écarte-t-il de son rôle ?</summary>
        public bool EstException => Etat == EtatDroit.ExceptionAccordee
                                  || Etat == EtatDroit.ExceptionRetiree;

        /// <summary>
        /// Pose l'état à l'affichage SANS passer par <see cref="OnChanged"/>.
        /// </summary>
        public void Poser(bool roleAccorde, bool? exception)
        {
            // The callback is detached for the assignment and restored afterwards, so a
            // programmatic setting is never taken for a user click.
            var rappel = OnChanged;
            OnChanged = null;
            Coche = DroitsEffectifs.Effectif(roleAccorde, exception);
            OnChanged = rappel;
            // Etat is set after Coche; it is derived from the same inputs, not from the box.
            Etat = DroitsEffectifs.Etat(roleAccorde, exception);
        }

        public Action<PermissionActionUI, bool> OnChanged { get; set; }
    }

    public class PermissionGroupUI
    {
        public string Resource { get; set; }
        public string IconPath { get; set; }
        public ObservableCollection<PermissionActionUI> Actions { get; set; }
            = new ObservableCollection<PermissionActionUI>();
    }

    public class SecurityDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DefaultTemplate { get; set; }
        public DataTemplate SecurityTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The template is chosen from the overlay flag at the moment of selection.
            if (item is EmployeViewModel vm)
                return vm.IsSecurityOverlayVisible ? SecurityTemplate : DefaultTemplate;
            return base.SelectTemplate(item, container);
        }
    }
}
