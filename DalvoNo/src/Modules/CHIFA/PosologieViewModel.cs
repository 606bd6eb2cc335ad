/*
 * Holds the state of a Prism dialog for entering a dosage: duration, dose, unit and cycle are
 * bindable properties. When the dialog opens, the caller may lock the duration. Saving closes the
 * dialog through RequestClose with OK and two parameters: a "Value" text built from dose, unit and
 * cycle, and the "Duree" duration.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoNo.Modules.CHIFA
{
    public class PosologieViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Default of 10 days, replaced only when "FixedDuration" is passed on opening.
        /// </summary>
        private int _duration = 10;
        private bool _isDurationEditable = true;
        
        public int Duration
        {
            get => _duration;
            set => SetProperty(ref _duration, value);
        }

        public bool IsDurationEditable
        {
            get => _isDurationEditable;
            set => SetProperty(ref _isDurationEditable, value);
        }
        private double _dose = 1;
        public double Dose
        {
            get => _dose;
            set => SetProperty(ref _dose, value);
        }

        // Formes de médicament issues du catalogue local
        public List<string> Units { get; } = FormesPosologieCache.Formes.ToList();
        public List<string> Cycles { get; } = new() { "fois par jour", "fois par semaine", "fois par mois" };

        private string _selectedUnit = "Bouffée(s)";
        public string SelectedUnit
        {
            get => _selectedUnit;
            set => SetProperty(ref _selectedUnit, value);
        }

        private string _selectedCycle = "fois par jour";
        public string SelectedCycle
        {
            get => _selectedCycle;
            set => SetProperty(ref _selectedCycle, value);
        }

        public string Title => "Saisie Posologie";

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand IncrementDoseCommand { get; }

        public event Action<IDialogResult>? RequestClose;

        public PosologieViewModel()
        {
            SaveCommand = new DelegateCommand(() =>
            {
                // Interpolation follows the current culture, so Dose 1.5 with "Comprimé(s)" and
                // "fois par jour" gives "1.5 Comprimé(s) fois par jour", or "1,5 …" under a French
                // culture.
                var p = new DialogParameters
                {
                    { "Value", $"{Dose} {SelectedUnit} {SelectedCycle}" },
                    { "Duree", Duration }
                };
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
            });

            // Each call adds 0.25, so 1 becomes 1.25 and then 1.5; SetProperty notifies the bound
            // view.
            IncrementDoseCommand = new DelegateCommand(() => Dose += 0.25);
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Without this key, Duration stays at 10 and remains editable.
            if (parameters.ContainsKey("FixedDuration"))
            {
                Duration = parameters.GetValue<int>("FixedDuration");
                IsDurationEditable = false;
            }
        }

        /// <summary>
        /// Closing is never refused, and nothing is released on close.
        /// </summary>
        public bool CanCloseDialog() => true;
        public void OnDialogClosed() { }
    }
}
