// Stand-in for Prism.Common.ParametersBase (Prism.Core package): the key/value store behind
// NavigationParameters and DialogParameters.
using System.Collections;
using System.ComponentModel;

namespace Prism.Common
{
    /// <summary>Ordered key/value pairs; values are converted to the asked type when they are not already of it.</summary>
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// Unlike Prism's ParametersBase, this stub has no constructor that parses a query string
        /// and no ToString that writes the entries back as one, so pairs come only from Add.
        /// </summary>
        readonly List<KeyValuePair<string, object>> _entries = new();

        public object this[string key] => _entries.FirstOrDefault(e => e.Key == key).Value;
        public int Count => _entries.Count;
        public IEnumerable<string> Keys => _entries.Select(e => e.Key);

        public void Add(string key, object value) => _entries.Add(new(key, value));
        public bool ContainsKey(string key) => _entries.Any(e => e.Key == key);

        /// <summary>The first value under <paramref name="key"/>, or default when there is none.</summary>
        public T GetValue<T>(string key) => TryGetValue<T>(key, out var v) ? v : default!;

        public IEnumerable<T> GetValues<T>(string key)
            => _entries.Where(e => e.Key == key).Select(e => (T)ConvertTo(e.Value, typeof(T))!);

        public bool TryGetValue<T>(string key, out T value)
        {
            foreach (var e in _entries)
                if (e.Key == key) { value = (T)ConvertTo(e.Value, typeof(T))!; return true; }
            value = default!;
            return false;
        }

        static object? ConvertTo(object? value, Type type)
        {
            if (value is null || type.IsInstanceOfType(value)) return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum) return value is string s ? Enum.Parse(target, s) : Enum.ToObject(target, value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
            return TypeDescriptor.GetConverter(target).ConvertFrom(value);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
