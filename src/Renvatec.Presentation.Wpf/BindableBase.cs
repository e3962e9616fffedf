/*
 * Gives view models change notification: property setters call Set, which stores the value and
 * raises PropertyChanged under the caller's name only when the value changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Renvatec.Presentation.Wpf;

public abstract class BindableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return false with no event, so re-assigning the same value stays silent.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
