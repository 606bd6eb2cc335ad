/*
 * Event arguments carrying one selected item of any type, assigned after construction.
 */
using System;

namespace DalvoNo.Core.Utils
{
    public class SelectedItemEventArgs<T> : EventArgs
    {
        private T _selectedItem;

        public T SelectedItem
        {
            get { return _selectedItem; }
            set { _selectedItem = value; }
        }

        /// <summary>
        /// SelectedItem stays at default(T) until set, such as null for reference types.
        /// </summary>
        public SelectedItemEventArgs()
        {
        }
    }
}
