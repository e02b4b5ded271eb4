/*
 * Named claim states; record equality makes any instance built from the same string equal to
 * these.
 */
namespace jalnodor.Events
{
    public record SensorClaimedStatus(string value)
    {
        public static SensorClaimedStatus Claimed = new ("Claimed");
        public static SensorClaimedStatus NotClaimed = new ("NotClaimed");
        public static SensorClaimedStatus NearNotClaimed = new ("NearNotClaimed");
    }
}
