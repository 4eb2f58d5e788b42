/*
 * Base class for bindable models: setters call OnPropertyChanged without arguments, and
 * CallerMemberName supplies the property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MakersApp;

public class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
