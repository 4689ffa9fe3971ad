using System;
using System.Collections;
using System.Reflection;
namespace ValheimSquad;

/// <summary>
/// Copies a writable instance field from a source to a target, giving the
/// target its own copy of array and list values.
/// </summary>
public static class BuildTableSettings
{
    public static bool Copy(FieldInfo field, object source, object target)
    {
        // Static, const and readonly fields are refused rather than written.
        if (field == null || field.IsStatic || field.IsLiteral || field.IsInitOnly)
        {
            return false;
        }

        var value = field.GetValue(source);
        if (value is Array array)
        {
            // The clone is shallow: a new array holding the same elements.
            value = array.Clone();
        }
        else if (value is IList list)
        {
            // Builds the same list type via its parameterless constructor, which must exist.
            var clone = (IList)Activator.CreateInstance(value.GetType());
            foreach (var item in list)
            {
                clone.Add(item);
            }

            value = clone;
        }

        field.SetValue(target, value);
        return true;
    }
}
