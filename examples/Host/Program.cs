// The host's part: loads the mod as MelonLoader does, builds a level with the local player, runs a few
// seconds of frames and quits. Sounds come from a TimeStopMod folder in the working folder, when one is there.
using System;
using StandIn;
using UnityEngine;

float seconds = args.Length > 0 && float.TryParse(args[0], out float parsed) ? parsed : 3f;
Level.BuildLocalPlayer(Vector3.zero);
Game.Load(typeof(TimeStopPublic.TimeStopPublicMod).Assembly);
Game.Run(seconds);
Game.UnloadLevel();
Game.Quit();
Console.WriteLine($"Host ran {seconds:0.##} s of frames and quit.");
