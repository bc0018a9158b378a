/*
 * Loads raw 16-bit PCM embedded in the assembly as a Unity AudioClip. Clip opens the resource and
 * has Samples turn its bytes into floats in [-1, 1), with optional clamped gain. It then fills a
 * 48 kHz stereo clip through a SetData method that is looked up by reflection once and cached for
 * every later call.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace PassiveTree
{
    public static class Pcm
    {
        private static MethodInfo setData;
        private static bool looked;

        public static AudioClip Clip(string resource, string name, float gain = 1f)
        {
            using (Stream stream = typeof(Pcm).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                    return null;
                float[] samples = Samples(stream, gain);
                // Samples are interleaved, so half their count is the frame count: 96000 floats
                // make 48000 frames, one second.
                AudioClip clip = AudioClip.Create(name, samples.Length / 2, 2,
                    48000, false);
                if (!looked)
                {
                    looked = true;
                    setData = typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) });
                }
                // Returns null rather than a silent clip when SetData is missing or reports
                // failure.
                return setData != null && (bool)setData.Invoke(clip, new object[] { samples, 0 }) ? clip : null;
            }
        }

        public static float[] Samples(Stream stream, float gain = 1f)
        {
            // Counts 16-bit samples, so an odd trailing byte is never read; checked throws for
            // streams longer than int range.
            int frames = checked((int)stream.Length) / 2;
            byte[] bytes = new byte[frames * 2];
            int filled = 0;
            while (filled < bytes.Length)
            {
                int read = stream.Read(bytes, filled, bytes.Length - filled);
                if (read <= 0)
                    throw new EndOfStreamException();
                filled += read;
            }
            short[] pcm = new short[frames];
            Buffer.BlockCopy(bytes, 0, pcm, 0, bytes.Length);
            float[] output = new float[frames];
            if (gain == 1f)
                for (int i = 0; i < frames; i++)
                    output[i] = pcm[i] / 32768f;
            else
                for (int i = 0; i < frames; i++)
                    output[i] = Mathf.Clamp(pcm[i] / 32768f * gain, -1f, 1f);
            return output;
        }
    }
}
