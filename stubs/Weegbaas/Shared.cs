// Stand-in for the maker's package Weegbaas.Shared: the base model and the shared enums.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Weegbaas.Shared.Models
{
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        protected bool Set<T>(ref T field, ref T value, [CallerMemberName] string? propertyName = null)
            => Set(ref field, value, propertyName);
    }
}

namespace Weegbaas.Shared.Enums
{
    public enum AddressType
    {
        Invoice,
        Delivery
    }

    [Flags]
    public enum Allergens
    {
        None = 0,
        Gluten = 1,
        Schaaldieren = 2,
        Eieren = 4,
        Vis = 8,
        Pinda = 16,
        Soja = 32,
        Melk = 64,
        Noten = 128,
        Selderij = 256,
        Mosterd = 512,
        Sesam = 1024,
        Sulfiet = 2048,
        Lupine = 4096,
        Weekdieren = 8192
    }

    public static class AllergensHelper
    {
        public static string GetNames(ref Allergens allergens, string separator)
        {
            var value = allergens;
            return string.Join(separator, Enum.GetValues<Allergens>().Where(a => a != Allergens.None && value.HasFlag(a)));
        }
    }
}
