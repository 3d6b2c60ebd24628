/*
 * Fills a new object from a regex match by copying each named group's text into the public
 * instance property of the same name, coerced to that property's type. A failed match, a match
 * with only numbered groups, or a type without a parameterless constructor leads to
 * InvalidOperationException, or to a default result when throwing is turned off.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared;

public static class MatchExtensions
{
    /// <summary>
    /// Maps the named groups in a Match to properties on type T.
    /// Properties without a matching group are skipped.
    /// Group values are coerced to the target property type using CoerceInto.
    /// </summary>
    /// <typeparam name="T">The type to map to. Must have a parameterless constructor.</typeparam>
    /// <param name="m">The Match to map from.</param>
    /// <param name="throwOnFailedMatch">If true, throws when the Match did not succeed. Defaults to true.</param>
    /// <param name="caseSensitiveGroups">If true, group names are matched case-sensitively. Defaults to false.</param>
    /// <returns>An instance of T populated from the match groups.</returns>
    public static T MapTo<T>(this Match m, bool throwOnFailedMatch = true, bool caseSensitiveGroups = false)
    {
        if (!m.Success)
        {
            if (throwOnFailedMatch)
            {
                throw new InvalidOperationException("The regex match was not successful.");
            }

            // With throwing turned off, a failed match yields default(T), which is null for
            // reference types.
            return default;
        }

        // Numbered groups have numeric names such as "0" and "1", so keeping only names that do
        // not parse as integers leaves just the named groups.
        var namedGroups = m.Groups.Keys.Where(k => !int.TryParse(k, out _));
        if (!namedGroups.Any())
        {
            throw new InvalidOperationException("The regex match does not contain any named groups.");
        }

        try
        {
            var instance = Activator.CreateInstance<T>();
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            var comparer = caseSensitiveGroups ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
            // Unless case-sensitive matching is asked for, a group named port fills a property
            // named Port.
            var matchedValues = new Dictionary<string, string>(comparer);

            namedGroups.ForEach(n => matchedValues[n] = m.Groups[n].Value);

            foreach (var prop in properties)
            {
                // A named group that took no part in the match still has an entry with an empty
                // string value, so its property is set from empty text.
                if (matchedValues.TryGetValue(prop.Name, out string value))
                {
                    object coercedValue = StringExtensions.CoerceInto(value, prop.PropertyType);
                    prop.SetValue(instance, coercedValue);
                }
            }

            return instance;
        }
        catch (MissingMethodException mm)
        {
            throw new InvalidOperationException(
                $"Type {typeof(T).FullName} must have a parameterless constructor to be used with MapTo.", mm);
        }
    }
}
