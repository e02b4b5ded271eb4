/*
 * Defines a switch argument bound to a nullable bool property through a lambda; its token's
 * presence sets that property to true, and it passes false to the base as its required setting.
 */
using System.Linq.Expressions;

namespace jalnodor.Core.Utilities.CommandLineHelpers
{
    public record FlagArgumentDefinition
        : ArgumentDefinition
    {
        public FlagArgumentDefinition(string Argument)
            : base(Argument, false, null, null, null)
        {
        }

        public FlagArgumentDefinition Map<T1>(Expression<Func<T1, bool?>> propertyExpression)
        {
            this.PropertyInfo = ReflectionHelpers.GetPropertyInfoFromLambda(propertyExpression);
            return this;
        }

        public virtual void Set(object arguments)
        {
            this.PropertyInfo.SetValue(arguments, true, null);
        }
    }
}
