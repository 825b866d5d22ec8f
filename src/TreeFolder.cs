/*
 * Folder node in the link tree. GetTree in the links view creates one per distinct path prefix and
 * adds child folders and link rows to m_Items, which starts as an empty list. Setting either
 * property raises PropertyChanged only when the new value differs. Replacing m_Items compares list
 * references, so adding to the existing list raises nothing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RtmsTemplateMgr
{
    public class TreeFolder: ITreeItem, INotifyPropertyChanged
    {
        private string? _m_Name = null;
        public string m_Name
        {
            get => _m_Name;
            set
            {
                SetProperty(ref _m_Name, value);
            }
        }
        private List<ITreeItem>? _m_Items = new List<ITreeItem>();
        public List<ITreeItem> m_Items
        {
            get => _m_Items;
            set
            {
                SetProperty(ref _m_Items, value);
            }
        }

        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "", System.Action? onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
