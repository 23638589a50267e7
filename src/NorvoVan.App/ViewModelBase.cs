/*
 * Base for view models. Set stores a changed value and raises PropertyChanged under the calling
 * property's name. It returns false and raises nothing for an equal value, so setters can chain
 * follow-up work on real changes only.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorvoVan.App;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name ?? string.Empty);
        return true;
    }

    protected void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
