/*
 * Three connection states: offline, online and connected.
 */
namespace jalnodor.Core;

public enum ConnectionStatus
{
    Offline,
    Online,
    Connected
}
