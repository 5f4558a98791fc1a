using AudioImportLib;
using MelonLoader;
using UnityEngine;

namespace TimeStopPublic;

public sealed partial class TimeStopPublicMod : MelonMod
{
    private static class TimeStopAudio
    {
        /// <summary>
        /// Decodes the sound from the first folder that has it. Null when no folder has the file;
        /// a file that is not a supported WAV throws, and the callers log it.
        /// </summary>
        internal static AudioClip LoadClip(string fileName, string clipName)
        {
            AudioClip clip = API.LoadAudioClip(ResolveLooseSoundPath(fileName), true);
            if (clip != null)
                clip.name = clipName;
            return clip;
        }
    }
}
