/*
 * Fills a caller-supplied collection on demand with items from an async factory, and raises
 * PropertyChanged for IsLoading and IsLoaded so bound views can follow progress. EnsureLoaded and
 * EnsureLoadedAsync claim the load under a lock. Both then run PopulateCollectionAsync, which
 * awaits the factory, passes the items to the populate action (by default clear then add) and sets
 * the loaded flag. LoadAsync can skip the loaded check with forceReload. A failure is caught and
 * leaves IsLoaded false, so a later call loads again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DalvoNo.Core.ForeignKeys
{
    /// <summary>
    /// Универсальный ленивый обработчик навигации коллекций с поддержкой IPropertyChanged
    /// </summary>
    /// <typeparam name="TCollection">Тип коллекции</typeparam>
    /// <typeparam name="TItem">Тип элементов коллекции</typeparam>
    public class CollectionLazyLoader<TCollection, TItem> : INotifyPropertyChanged
        where TCollection : class, ICollection<TItem>
    {
        /// <summary>
        /// Set once in the constructor. The populate action writes into this same instance, and the
        /// Collection property exposes it.
        /// </summary>
        private TCollection _collection;
        private readonly Func<Task<IEnumerable<TItem>>> _itemsFactory;
        private readonly Action<TCollection, IEnumerable<TItem>> _populateAction;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Marked volatile because the first checks in EnsureLoaded and EnsureLoadedAsync read it
        /// without taking the lock.
        /// </summary>
        private volatile bool _isLoaded;
        private bool _isLoading;

        #region IPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Uses object.Equals, so setting IsLoading to false while it is already false returns
        /// false and raises no event.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (object.Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion

        #region Свойства состояния

        /// <summary>Флаг загрузки данных</summary>
        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        /// <summary>Флаг завершения загрузки</summary>
        public bool IsLoaded => _isLoaded;

        /// <summary>Команда принудительной перезагрузки</summary>
        public ICommand RefreshCommand { get; internal set; }

        #endregion

        /// <summary>
        /// Создает экземпляр ленивого обработчика
        /// </summary>
        /// <param name="collectionToPopulate">Коллекция для заполнения</param>
        /// <param name="itemsFactory">Фабрика асинхронной загрузки данных</param>
        /// <param name="populateAction">Действие заполнения коллекции (опционально)</param>
        public CollectionLazyLoader(
            TCollection collectionToPopulate,
            Func<Task<IEnumerable<TItem>>> itemsFactory,
            Action<TCollection, IEnumerable<TItem>> populateAction = null)
        {
            _collection = collectionToPopulate ?? throw new ArgumentNullException(nameof(collectionToPopulate));
            _itemsFactory = itemsFactory ?? throw new ArgumentNullException(nameof(itemsFactory));
            // A null populate action falls back to DefaultPopulateAction, which replaces the
            // collection's contents.
            _populateAction = populateAction ?? DefaultPopulateAction;
        }

        #region Методы работы с коллекцией

        /// <summary>
        /// Both branches give the same result: the old items are removed, then the new items are
        /// added in factory order.
        /// </summary>
        private void DefaultPopulateAction(TCollection coll, IEnumerable<TItem> items)
        {
            if (coll is ObservableCollection<TItem> observable)
            {
                observable.Clear();
                foreach (var item in items)
                    observable.Add(item);
                return;
            }
            // When the target is not an ObservableCollection, the instance passed to the
            // constructor is filled in place through ICollection<TItem>.
            coll.Clear();
            foreach (var item in items)
                coll.Add(item);
        }

        #endregion

        #region Публичные свойства

        /// <summary>Доступ к заполняемой коллекции</summary>
        public TCollection Collection => _collection;

        /// <summary>
        /// Запускает загрузку данных без ожидания её завершения
        /// </summary>
        public void EnsureLoaded()
        {
            // This check skips the lock once loading has finished or started. The repeated check
            // inside the lock covers two callers that both got past this line.
            if (_isLoaded || IsLoading) return;

            lock (_syncRoot)
            {
                if (_isLoaded || IsLoading) return;
                // Setting IsLoading under the lock claims the load, so later callers return early.
                // PopulateCollectionAsync then finds it already true and raises no second event.
                IsLoading = true;
            }

            // The task is discarded. Exceptions from the factory or the populate action are caught
            // inside PopulateCollectionAsync.
            _ = PopulateCollectionAsync();
        }

        /// <summary>
        /// Асинхронная гарантия загрузки данных
        /// </summary>
        public async Task EnsureLoadedAsync()
        {
            if (_isLoaded || IsLoading) return;

            lock (_syncRoot)
            {
                if (_isLoaded || IsLoading) return;
                IsLoading = true;
            }

            // Only the caller that claimed the load waits here. A caller that arrives while a load
            // is running returns at once, before items arrive.
            await PopulateCollectionAsync();
        }

        /// <summary>
        /// Явная перезагрузка данных
        /// </summary>
        public async Task LoadAsync(bool forceReload = false)
        {
            if (!forceReload && _isLoaded) return;

            // With forceReload true, the factory runs again even after a successful load, and the
            // populate action replaces the current items.
            await PopulateCollectionAsync(forceReload);
        }

        private async Task PopulateCollectionAsync(bool forceReload = false)
        {
            // When reached from LoadAsync, IsLoading is still false, so it is set here.
            if (!IsLoading) IsLoading = true;

            try
            {
                if (!forceReload && _isLoaded) return;

                var items = await _itemsFactory();
                _populateAction(_collection, items);

                // The loaded flag is set only after the populate action has finished, so IsLoaded
                // handlers see a filled collection.
                _isLoaded = true;
                OnPropertyChanged(nameof(IsLoaded));
            }
            catch (Exception)
            {
                // Откатываем состояние при ошибке
                _isLoaded = false;
                // This raises the event even if IsLoaded was already false, because it bypasses
                // SetProperty.
                OnPropertyChanged(nameof(IsLoaded));
            }
            finally
            {
                // Runs on success, on failure and on the early return above, so IsLoading never
                // stays true after this method ends.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Сброс состояния загрузчика
        /// </summary>
        public void Reset()
        {
            lock (_syncRoot)
            {
                // The collection is not cleared. The next EnsureLoaded call fetches again, and the
                // default populate action clears the collection before adding.
                _isLoaded = false;
                IsLoading = false;
                OnPropertyChanged(nameof(IsLoaded));
            }
        }

        #endregion
    }
}
