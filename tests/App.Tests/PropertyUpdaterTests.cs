/*
 * Tests PropertyUpdater<T> on a small line entity whose setter raises PropertyChanged and then
 * hands the property name to one shared updater. The updater is expected to take the names that
 * DependencyGraph lists under the changed property, recompute each with Functions and write it
 * back through the setter. Each such write can cascade further. The graph holds a Total ↔ Prix
 * cycle, and only Set's skip on equal values ends it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DalvoNo.Modules.Core.DependenciesUpdater;

namespace App.Tests;

public class PropertyUpdaterTests
{
    // Entité de test : chaque écriture notifie, et la notification passe par l'updater, comme les modèles.
    private sealed class Ligne : INotifyPropertyChanged
    {
        private static readonly LigneUpdater _updater = new();
        private decimal _qte, _prix, _total, _marge;
        public int Ecritures;
        public decimal Qte { get => _qte; set => Set(ref _qte, value); }
        public decimal Prix { get => _prix; set => Set(ref _prix, value); }
        public decimal Total { get => _total; set => Set(ref _total, value); }
        public decimal Marge { get => _marge; set => Set(ref _marge, value); }
        public event PropertyChangedEventHandler? PropertyChanged;

        private void Set(ref decimal champ, decimal valeur, [CallerMemberName] string nom = "")
        {
            // Returning on an unchanged value is what breaks the cycle: no count, no event and no
            // further call to the updater.
            if (champ == valeur) return;
            champ = valeur;
            Ecritures++;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));
            _updater.Update(this, nom);
        }
    }

    private sealed class LigneUpdater : PropertyUpdater<Ligne>
    {
        public LigneUpdater()
        {
            Functions = new Dictionary<string, Func<Ligne, decimal>>
            {
                ["Total"] = l => l.Qte * l.Prix,
                ["Marge"] = l => l.Total / 10,
                // Le cycle Total ↔ Prix s'arrête dès qu'une valeur recalculée ne change plus.
                ["Prix"] = l => l.Qte == 0 ? l.Prix : l.Total / l.Qte,
            };
        }

        protected override Dictionary<string, List<string>> DependencyGraph => new()
        {
            ["Qte"] = ["Total"],
            ["Prix"] = ["Total"],
            ["Total"] = ["Marge", "Prix"],
        };
    }

    [Fact]
    public void Un_changement_se_propage_le_long_du_graphe_et_le_cycle_s_arrete()
    {
        var ligne = new Ligne { Prix = 5m };
        // Setting Prix in the initializer already counted one write and cascaded, so the counter
        // is reset before the change under test.
        ligne.Ecritures = 0;

        ligne.Qte = 4m;

        // Trace: Qte 4 gives Total 4 × 5 = 20, then Marge 20 / 10 = 2 and Prix 20 / 4 = 5. That
        // price equals the old one, so Set returns early and the cascade stops.
        Assert.Equal(20m, ligne.Total);
        Assert.Equal(2m, ligne.Marge);
        Assert.Equal(5m, ligne.Prix);
        // Qte, Total, Marge : Prix, recalculé à l'identique, n'est pas réécrit.
        Assert.Equal(3, ligne.Ecritures);
    }
}
