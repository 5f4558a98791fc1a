// Stand-in for AudioImportLib (the mod library that loads audio files): decodes PCM WAV files into clips.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace AudioImportLib
{
    public static class API
    {
        /// <summary>A missing file gives null; a file that is not PCM WAV throws.</summary>
        public static AudioClip LoadAudioClip(string filePath, bool dontDestroyOnLoad = true)
        {
            if (!File.Exists(filePath)) return null;
            using var reader = new BinaryReader(File.OpenRead(filePath));
            if (reader.BaseStream.Length < 12 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                throw new InvalidDataException("Not a RIFF file: " + filePath);
            reader.ReadInt32();
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file: " + filePath);
            int channels = 0, frequency = 0, bits = 0;
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
            {
                string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
                int size = reader.ReadInt32();
                if (chunk == "fmt ")
                {
                    if (reader.ReadInt16() != 1) throw new InvalidDataException("Only PCM WAV is supported: " + filePath);
                    channels = reader.ReadInt16();
                    frequency = reader.ReadInt32();
                    reader.ReadBytes(6);
                    bits = reader.ReadInt16();
                    reader.ReadBytes(size - 16);
                }
                else if (chunk == "data")
                {
                    if (channels <= 0 || (bits != 8 && bits != 16)) throw new InvalidDataException("Missing or unsupported format chunk: " + filePath);
                    int bytesPerSample = bits / 8;
                    var data = new float[size / bytesPerSample];
                    for (int i = 0; i < data.Length; i++)
                        data[i] = bits == 16 ? reader.ReadInt16() / 32768f : (reader.ReadByte() - 128) / 128f;
                    AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(filePath), data.Length / channels, channels, frequency, false);
                    clip.SetData(data, 0);
                    if (dontDestroyOnLoad) UnityEngine.Object.DontDestroyOnLoad(clip);
                    return clip;
                }
                else reader.ReadBytes(size);
            }
            throw new InvalidDataException("No data chunk: " + filePath);
        }
    }
}
