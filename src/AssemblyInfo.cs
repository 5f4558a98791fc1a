using MelonLoader;
using TimeStopPublic;

[assembly: MelonInfo(typeof(TimeStopPublicMod), "TimeStopPublic", "1.0.0", "TimeStopPublic")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
