/*
 * Immutable snapshot of an update stage, with chunks sent so far and the total chunk count.
 */
namespace caldatix.Common.IO.Bluetooth.BlueGecko
{
    public class UpdateStatus(UpdateState state, int current, int total)
    {
        public UpdateState State { get; } = state;

        public int Current { get; } = current;

        public int Total { get; } = total;
    }
}
