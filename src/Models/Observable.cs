using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AppRescate.Models;

/// <summary>
/// Base of the view models: raises PropertyChanged so the window's bindings follow each change.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and raises the change. An equal value raises nothing and returns false, so
    /// callers raise their derived properties only on a real change.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name!);
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
