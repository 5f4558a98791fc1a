using LabFusion.Network;
using LabFusion.SDK.Modules;

namespace TimeStopPublic;

/// <summary>
/// Hands each received ability message to the mod with the small ID of the player who sent it.
/// </summary>
public sealed class TimeStopPublicMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        // A message without a sender cannot pass the trust checks, so it is dropped.
        if (received.Sender is not byte sender)
            return;
        TimeStopPublicMod.Instance?.Receive(sender, received.ReadData<TimeStopPublicData>());
    }
}
