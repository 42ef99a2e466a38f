/*
 * Holds two static caches of sound data: loaded SoundEffect objects keyed by name, and raw byte
 * slices of files keyed by lower-cased path. Entries stay in both caches until removed in
 * PlaySoundSafe, which removes only null sound effects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace selbevex
{
    public static class AudioHelpers 
    {
        public static Dictionary<string,SoundEffect> SoundEffectXNA = new Dictionary<string, SoundEffect>();


        /// <summary>
        /// Loads the effect from the "sfx" folder on first use, then plays it at the given volume
        /// with no pitch or pan change. A failed load stores nothing and a null result is removed,
        /// so both cases are retried on the next call. Errors during playback are swallowed.
        /// </summary>
        public static void PlaySoundSafe(string fileName, bool stereo = false, float volume = 0.5f)
        {
            if (!SoundEffectXNA.ContainsKey(fileName))
            {
                try
                {
                    SoundEffectXNA.Add(fileName,SelbevexCoreGame.GameShortCut.NPC.Load<SoundEffect>("sfx\\" + fileName, false));
                }
                catch
                {
                    System.Diagnostics.Debug.WriteLine("failed to load " + fileName);
                }
            }

            if (SoundEffectXNA.ContainsKey(fileName))
            {
                if (SoundEffectXNA[fileName] == null)
                {
                    SoundEffectXNA.Remove(fileName);
                }
                else
                {
                    try
                    {
                        SoundEffectXNA[fileName].Play(volume, 0f, 0f);
                    }
                    catch
                    {
                    }
                }
        }
    }

        public static Dictionary<String, byte[]> SoundEffectCache = new Dictionary<string, byte[]>();

        /// <summary>
        /// Returns the file's bytes minus 48 leading and 40 trailing bytes. For a 1000-byte file,
        /// len is 912 and bytes 48 through 959 are copied. Lookups lower-case the path, so names
        /// that differ only by case share one entry. A file under 88 bytes gives a negative length,
        /// and the array allocation throws.
        /// </summary>
        public static byte[] GetSoundEffect(string file)
        {
            if (SoundEffectCache.ContainsKey(file.ToLower()))
            {
                return SoundEffectCache[file.ToLower()];
            }
            else
            {
                byte[] b = System.IO.File.ReadAllBytes(file);
                int len = b.Length - 88;
                byte[] fdata = new byte[len];
                System.Buffer.BlockCopy(b, 48, fdata, 0,len );
                SoundEffectCache.Add(file.ToLower(), fdata);

                return fdata;
            }
        }
    }
}
