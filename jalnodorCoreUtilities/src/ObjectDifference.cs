/*
 * Pairs a changed field or property with its right-hand value.
 */
using System.Reflection;

namespace jalnodor.Core.Utilities;

public record ObjectDifference(MemberInfo MemberInfo, object NewValue);
