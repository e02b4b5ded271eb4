/*
 * Compares two values of T by reflection and yields one entry for each public field and each
 * publicly readable property whose values differ, carrying the right-hand value. The member lists
 * come from GetAllFields and GetAllProperties, so inherited members are included, and they are
 * fixed at construction. Values are compared with object.Equals, so reference types without an
 * Equals override compare by identity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace jalnodor.Core.Utilities;

public class ObjectDiffer<T>
{
    private readonly IEnumerable<FieldInfo> Fields;
    private readonly IEnumerable<PropertyInfo> Properties;

    public ObjectDiffer()
    {
        Fields = typeof(T)
            .GetAllFields()
            .Where(f => f.IsPublic)
            .ToList();
        Properties = typeof(T)
            .GetAllProperties()
            .Where(p => p.CanRead && (p.GetMethod?.IsPublic ?? false))
            .ToList();
    }

    public IEnumerable<ObjectDifference> GetDifferences(T left, T right)
    {
        // If only one side is null, its members count as null, so every member that is non-null on
        // the other side is reported.
        if (left == null && right == null)
            return Enumerable.Empty<ObjectDifference>();

        // The queries are lazy: the members are read again each time the result is enumerated.
        var fieldDifferences =
            from fieldInfo in Fields
            let fieldWithLeftValue = new
            {
                fieldInfo,
                leftValue = left == null ? null : fieldInfo.GetValue(left),
            }
            let rightValue = right == null ? null : fieldWithLeftValue.fieldInfo.GetValue(right)
            where !Equals(fieldWithLeftValue.leftValue, rightValue)
            select new ObjectDifference(fieldWithLeftValue.fieldInfo, rightValue);

        var propertyDifferences =
            from propertyInfo in Properties
            let propertyWithLeftValue = new
            {
                propertyInfo,
                leftValue =
                    left == null ? null : propertyInfo.GetValue(left)
            }
            let rightValue =
                right == null ? null : propertyWithLeftValue.propertyInfo.GetValue(right)
            where !Equals(propertyWithLeftValue.leftValue, rightValue)
            select new ObjectDifference(propertyWithLeftValue.propertyInfo, rightValue);

        // Fields come before properties, each in base-to-derived declaration order.
        return fieldDifferences.Concat(propertyDifferences);
    }
}
