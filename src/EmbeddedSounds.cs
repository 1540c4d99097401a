using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace GhostGirlNowWePlay
{
    /// <summary>
    /// The sounds shipped inside this DLL (Sounds/*.ogg): each file name to the file's bytes in
    /// base64.
    /// </summary>
    internal static class EmbeddedSounds
    {
        internal static readonly Dictionary<string, string> Base64 = Load();

        private static Dictionary<string, string> Load()
        {
            var sounds = new Dictionary<string, string>();
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var name in assembly.GetManifestResourceNames())
            {
                using (var stream = assembly.GetManifestResourceStream(name))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    sounds[name] = Convert.ToBase64String(bytes.ToArray());
                }
            }
            return sounds;
        }
    }
}
