/*
 * Loads a PNG embedded in this assembly by its manifest resource name, decodes it into a texture
 * and caches the result per name, so each resource is read at most once; a missing, unreadable or
 * undecodable resource is cached as null and returned as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LorbeRa.SoulPockets
{
    // Embedded Soul Pockets art, loaded once and cached. The PNGs are embedded as raw bytes and decoded
    // with ImageConversion.LoadImage, so nothing has to be deployed beside the mod's dll.
    // Every caller checks for null and draws its own fallback, so a missing or undecodable file can never
    // simply break the UI.
    internal static class Art
    {
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        internal static Texture2D Load(string name)
        {
            // A cached null is returned too, so a resource that failed once is never retried.
            if (cache.TryGetValue(name, out Texture2D tex)) { return tex; }
            tex = null;
            try
            {
                using (Stream s = typeof(Art).Assembly.GetManifestResourceStream(name))
                {
                    if (s != null)
                    {
                        byte[] bytes = new byte[s.Length];
                        s.Read(bytes, 0, bytes.Length);
                        // The 2x2 size is only a starting point: LoadImage resizes the texture to
                        // the decoded image.
                        tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        tex.filterMode = FilterMode.Bilinear;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        if (!ImageConversion.LoadImage(tex, bytes)) { tex = null; }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.ModPlugin.WarnOnce("Soul Pockets art failed to load", ex);
                tex = null;
            }
            cache[name] = tex;
            return tex;
        }
    }
}
