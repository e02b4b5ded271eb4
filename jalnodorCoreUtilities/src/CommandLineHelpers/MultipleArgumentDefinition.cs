/*
 * Defines an argument that may be given several times, adding each value to a list of strings on
 * the target object that is bound through MapMultiple and created on first use.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace jalnodor.Core.Utilities.CommandLineHelpers
{
    public record MultipleArgumentDefinition<T>
        : ArgumentDefinition
    {
        public MultipleArgumentDefinition(string Argument, bool IsRequired = false)
            : base(Argument, IsRequired, null, null, null)
        {
        }

        protected override bool IsSet(object arguments)
        {
            object? value = this.PropertyInfo.GetValue(arguments, null);
            // A collection that exists but is empty counts as unset, just like a null one.
            return value is not null && ((ICollection<T>) value).Any();
        }

        public override void Set(object arguments, string value)
        {
            var collection = (ICollection<string>?) this.PropertyInfo.GetValue(arguments, null);
            if (collection is null)
            {
                collection = new List<string>();
                // The new list is stored on the object before the add, so later values append to
                // that same list.
                this.PropertyInfo.SetValue(arguments, collection, null);
            }

            collection.Add(value);
        }

        public ArgumentDefinition MapMultiple<T1>(Expression<Func<T1, List<string>>> propertyExpression)
        {
            this.PropertyInfo = ReflectionHelpers.GetPropertyInfoFromLambda(propertyExpression);
            return this;
        }
    }
}
