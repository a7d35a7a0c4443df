using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BelbeZa.Haushaltsplan.ViewModels
{
    public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void Changed([CallerMemberName] string name = null) { if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name)); }
        /// <summary>
        /// Returns false and raises no notification when the value is unchanged, so callers run
        /// ApplyFilter only on real changes.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null) { if (EqualityComparer<T>.Default.Equals(field, value)) return false; field = value; Changed(name); return true; }
    }
}
