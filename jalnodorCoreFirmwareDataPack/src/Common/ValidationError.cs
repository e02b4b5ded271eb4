/*
 * Carries a message meant for users; ToString returns it unchanged.
 */
namespace jalnodor.Core.FirmwareDataPack.Common;

public record ValidationError(string HumanFriendlyMessage)
{
    public override string ToString() => HumanFriendlyMessage;
}
