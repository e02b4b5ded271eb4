/*
 * Temperatures keyed by integer point, copied from a pair sequence, where two instances are equal
 * when their contents match rather than when they are the same object.
 */
namespace jalnodor.Events
{
    public class PointTemperaturesDto(IEnumerable<KeyValuePair<int, double>> collection) : Dictionary<int, double>(collection), IEquatable<PointTemperaturesDto>
    {
        public bool Equals(PointTemperaturesDto? other)
        {
            // Compares pairs in enumeration order; null gives false.
            return other != null && this.SequenceEqual(other);
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((PointTemperaturesDto)obj);
        }

        public override int GetHashCode()
        {
            // A constant hash stays consistent with content equality, even after entries change.
            return 0;
        }

        public static bool operator ==(PointTemperaturesDto left, PointTemperaturesDto right)
        {
            // object.Equals handles nulls before calling the override.
            return Equals(left, right);
        }

        public static bool operator !=(PointTemperaturesDto left, PointTemperaturesDto right)
        {
            return !Equals(left, right);
        }
    }
}
