using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DalvoNo.Core.UI.Collections
{
    // Collection observable a remplacement en masse : le contenu est remplace
    // sans notification element par element, puis un unique evenement Reset
    // est emis.
    public class RangeObservableCollection<T> : ObservableCollection<T>
    {
        private bool _silencieux;

        public RangeObservableCollection() { }

        public RangeObservableCollection(System.Collections.Generic.IEnumerable<T> collection)
            : base(collection) { }

        // Remplacement atomique du contenu de la collection par les elements donnes.
        public void ReplaceAll(System.Collections.Generic.IEnumerable<T> items)
        {
            // While set, the overrides below swallow every per-item notification raised by the
            // base class.
            _silencieux = true;

            try
            {
                // Items is written directly, so no per-item events are raised even without the
                // flag.
                Items.Clear();

                // A null argument simply empties the collection.
                if (items is not null)
                {
                    foreach (var item in items)
                    {
                        Items.Add(item);
                    }
                }
            }
            finally
            {
                _silencieux = false;
            }

            // Sent after the flag is cleared, otherwise the overrides would drop these
            // notifications too.
            Notifier();
        }

        // Notifications suspendues pendant le remplacement.
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!_silencieux)
                base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (!_silencieux)
                base.OnPropertyChanged(e);
        }

        // Declenche un seul evenement Reset couvrant l'ensemble du remplacement.
        private void Notifier()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            // "Item[]" is the name WPF bindings listen to for indexer changes.
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
