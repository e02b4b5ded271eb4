namespace jalnodor.Core.Ecu.EcuMonitor;

public interface IEcuMonitor
{
    /// <summary>
    /// The state of every ECU known, with the tyre sensor it reports, the latest on subscribe and then
    /// on each change.
    /// </summary>
    IObservable<IEnumerable<EcuMonitor.EcuState>> EcuStates { get; }
}
