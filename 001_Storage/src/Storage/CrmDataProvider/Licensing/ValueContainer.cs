/*
 * Wraps any object and converts it implicitly to int, bool or string. The int and bool conversions
 * cast RawValue directly and throw if it holds another type, while string falls back to ToString.
 * Value uses reflection to read a public instance property named by a resource string and yields
 * null if no such property exists.
 */
using System.Reflection;

namespace Storage.CrmDataProvider.Licensing
{
    public class ValueContainer<T>
    {
        private object _value;
        public ValueContainer(object inValue)
        {
            _value = inValue;
        }

        public static implicit operator int(ValueContainer<T> v)
        {
            return (int)v.RawValue;
        }

        public static implicit operator bool(ValueContainer<T> v)
        {
            return (bool)v.RawValue;
        }

        public static implicit operator string(ValueContainer<T> v)
        {
            return v.RawValue is string ? (string)v.RawValue : v.RawValue.ToString();
        }

        public override string ToString()
        {
            return _value?.ToString();
        }

        public object Value => _value.GetType().GetProperty(StringResources.GetString(-1797598228), BindingFlags.Instance | BindingFlags.Public)
            ?.GetValue(_value);
        public object RawValue => _value;
    }
}
