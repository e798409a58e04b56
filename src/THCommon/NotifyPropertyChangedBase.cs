/*
 * Base for bindable classes: subclasses call NotifyPropertyChanged with a property name, and
 * nothing happens when no handler is subscribed.
 */
using System.ComponentModel;

namespace THCommon
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
