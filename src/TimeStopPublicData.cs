using LabFusion.Network.Serialization;
using UnityEngine;

namespace TimeStopPublic;

/// <summary>
/// One ability message. Each action gives the fields its own meaning; Receive and the bridge's
/// senders document them.
/// </summary>
public sealed class TimeStopPublicData : INetSerializable
{
    public TimeStopPublicAction Action;
    public Vector3 Center;
    public float Radius;
    public float Duration;
    public float MoveDuration;
    public byte TargetPlayer;
    public byte Initiator;

    // The action byte, six floats (three for Center and one each for Radius, Duration and
    // MoveDuration), then the target and initiator bytes.
    public int? GetSize() => sizeof(byte) * 3 + sizeof(float) * 6;

    /// <summary>
    /// The same order both ways, so a reader fills every field a writer wrote.
    /// </summary>
    public void Serialize(INetSerializer serializer)
    {
        byte action = (byte)Action;
        serializer.SerializeValue(ref action);
        Action = (TimeStopPublicAction)action;
        serializer.SerializeValue(ref Center);
        serializer.SerializeValue(ref Radius);
        serializer.SerializeValue(ref Duration);
        serializer.SerializeValue(ref MoveDuration);
        serializer.SerializeValue(ref TargetPlayer);
        serializer.SerializeValue(ref Initiator);
    }
}
