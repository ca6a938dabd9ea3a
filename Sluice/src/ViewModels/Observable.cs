/*
 * Supplies change notification for the view models. Set stores a value and raises PropertyChanged
 * under the caller's member name only when default equality sees a difference, and it returns
 * whether it did. Raise announces dependent properties by name.
 */
using System.ComponentModel;

namespace Sluice.ViewModels;

/// <summary>Minimal <see cref="INotifyPropertyChanged"/> base for the flyout's small view models.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Reference types without their own Equals compare by reference, so a new ImageSource
        // instance always counts as a change.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
