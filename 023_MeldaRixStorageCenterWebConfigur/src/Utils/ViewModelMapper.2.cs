/*
 * Merges one ZoneConfiguration into another in place using reflection. Non-null source values
 * overwrite the target, and null source values leave the target untouched. Strings, value types
 * and collections are copied in a first pass. Class-typed properties are merged recursively in a
 * second pass, which creates any missing target objects.
 */
using MeldaRix.StorageCenter.Web.Configuration.Models;

namespace MeldaRix.StorageCenter.Web.Configuration.Utils;

public class ViewModelMapper
{
    public static void MapZoneConfig(ZoneConfiguration mapTo, ZoneConfiguration mapFrom)
    {
        UpdateNonNullProperties(mapTo, mapFrom);
    }

    /// <summary>
    /// Properties come from the compile-time type T. Value types are never null once boxed, so they
    /// are always copied: a source bool of false overwrites a target true.
    /// </summary>
    public static void UpdateNonNullProperties<T>(T target, T source)
    {
        if (target == null || source == null)
            return;

        var properties = typeof(T).GetProperties();

        foreach (var property in properties)
        {
            if (!property.CanWrite) continue;

            var sourceValue = property.GetValue(source);
            // Strings and collections are assigned whole, so a source list replaces the target's
            // list reference instead of being merged item by item.
            if (sourceValue != null && !IsNestedObject(property.PropertyType))
                property.SetValue(target, sourceValue);
        }

        // The second pass merges nested objects, which the first pass leaves alone.
        foreach (var property in properties)
        {
            if (!property.CanWrite || !IsNestedObject(property.PropertyType))
                continue;

            var sourceValue = property.GetValue(source);
            var targetValue = property.GetValue(target);

            if (sourceValue == null)
                continue;
            if (targetValue == null)
            {
                // Activator.CreateInstance needs a public parameterless constructor and throws
                // without one.
                targetValue = Activator.CreateInstance(property.PropertyType);
                property.SetValue(target, targetValue);
            }

            // The nested type is only known at run time, so the generic method is built for it
            // through reflection and invoked statically.
            typeof(ViewModelMapper).GetMethod(nameof(UpdateNonNullProperties))
                .MakeGenericMethod(property.PropertyType)
                .Invoke(null, new[] { targetValue, sourceValue });
        }
    }

    private static bool IsNestedObject(Type type)
    {
        // Arrays, lists and dictionaries implement IEnumerable, so they count as plain values and
        // are not treated as nested objects.
        return type.IsClass && type != typeof(string) && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
    }
}
