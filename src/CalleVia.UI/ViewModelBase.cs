/*
 * Gives view models SetField, which stores a value and raises PropertyChanged under the calling
 * property's name. It does so only when the value differs by the type's default equality, and
 * returns whether anything changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalleVia.UI;

/// <summary>Change notification shared by the view models.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
