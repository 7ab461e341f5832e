/*
 * Merges one ZoneConfiguration into another by reflection, copying only the values the source
 * actually holds. UpdateNonNullProperties first copies non-null simple, string and collection
 * properties. It then walks the nested class properties and merges them recursively, creating
 * target instances where needed.
 */
#nullable disable
using System;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Utils
{
    public class ViewModelMapper
    {
        public static void MapZoneConfig(ZoneConfiguration mapTo, ZoneConfiguration mapFrom)
        {
            UpdateNonNullProperties(mapTo, mapFrom);
        }


        /// <summary>
        /// Properties come from the static type T rather than the runtime type. Boxed value types
        /// are never null, so a source Port of 0 or a false bool overwrites the target. A null
        /// string, by contrast, keeps the target's text.
        /// </summary>
        public static void UpdateNonNullProperties<T>(T target, T source)
        {
            if (target == null || source == null)
            {
                return;
            }

            // Iterate through the properties of the target object
            foreach (var targetProperty in typeof(T).GetProperties())
            {
                if (!targetProperty.CanWrite)
                {
                    continue; // Skip read-only properties
                }

                var sourceValue = targetProperty.GetValue(source);
                // Collections count as non-nested, so a non-null list replaces the target's list
                // by reference rather than being merged.
                if (sourceValue != null && !IsNestedObject(targetProperty.PropertyType))
                {
                    // Nested objects are merged below instead of being assigned by reference.
                    targetProperty.SetValue(target, sourceValue);
                }
            }

            // Recurse into non-null complex classes in both the target and source objects
            foreach (var targetProperty in typeof(T).GetProperties())
            {
                if (!targetProperty.CanWrite || !IsNestedObject(targetProperty.PropertyType))
                {
                    continue;
                }

                var sourceValue = targetProperty.GetValue(source);
                var targetNestedObject = targetProperty.GetValue(target);

                if (sourceValue != null)
                {
                    if (targetNestedObject == null)
                    {
                        // The property type needs a public parameterless constructor, otherwise
                        // Activator throws.
                        targetNestedObject = Activator.CreateInstance(targetProperty.PropertyType);
                        targetProperty.SetValue(target, targetNestedObject);
                    }

                    // The recursive call goes through reflection so that the nested call's T
                    // becomes the property's declared type.
                    typeof(ViewModelMapper).GetMethod(nameof(UpdateNonNullProperties))
                        .MakeGenericMethod(targetProperty.PropertyType)
                        .Invoke(null, new[] { targetNestedObject, sourceValue });
                }
            }
        }

        private static bool IsNestedObject(Type type)
        {
            return type.IsClass && type != typeof(string) && !typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
        }


    }
}
