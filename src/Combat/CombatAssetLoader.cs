/*
 * Loads the unarmed-combat assets (arm and leg meshes, their texture atlases and sound clips) from
 * resources embedded in the plugin assembly, building each one on first request and caching it in
 * a static field. Every getter takes the same path: ReadResourceBytes pulls the raw bytes, then
 * ParseObjMesh turns OBJ text into a Mesh, ImageConversion decodes PNG into a Texture2D, or
 * WavToAudioClip converts PCM WAV into an AudioClip. A failed load leaves the cache field null, so
 * the next call tries again and logs again. Nothing in this class clears the caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace DungeonSizeLimiter.Combat
{
    /// <summary>
    /// Static, so all callers share one copy of each asset; the getters create Unity objects, so
    /// they belong on Unity's main thread.
    /// </summary>
    public static class CombatAssetLoader
    {
        /// <summary>
        /// Cache fields stay null until the first successful load. The getters test them with
        /// Unity's overloaded ==, so an asset that has been destroyed also reads as null and is
        /// rebuilt on the next call.
        /// </summary>
        private static Mesh leftArmMesh;
        private static Mesh rightArmMesh;
        private static Mesh legMesh;
        private static Texture2D armsAtlasTexture;
        private static Texture2D legAtlasTexture;

        /// <summary>
        /// Clip caches are filled lazily the same way; GetRandomPunchSFX loads the three punch-hit
        /// clips together.
        /// </summary>
        private static AudioClip sfxKnuckle;
        private static AudioClip sfxKick;
        private static AudioClip sfxPunchHitHeavy;
        private static AudioClip sfxPunchHit1;
        private static AudioClip sfxPunchHit2;
        private static AudioClip sfxPunchHit3;
        private static AudioClip sfxPunchSwing;
        private static AudioClip sfxBoneSnap;

        /// <summary>
        /// Copies a manifest resource of the executing assembly into a byte array. It returns null
        /// with a warning when no resource has that name, and null with an error when reading
        /// throws, so every caller must null-check. Names must be full manifest names, including
        /// the namespace prefix.
        /// </summary>
        private static byte[] ReadResourceBytes(string resourceName)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Plugin.Log?.LogWarning($"[UnarmedCombat] Embedded resource not found: {resourceName}");
                        return null;
                    }
                    using (MemoryStream ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[UnarmedCombat] Failed to read resource {resourceName}: {e.Message}");
                return null;
            }
        }

        public static Mesh GetLeftArmMesh()
        {
            // The resource is read only while the cache is null. A null read result is not stored,
            // so a missing resource is retried and logged on every call.
            if (leftArmMesh == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.hev_arm_left.obj");
                if (data != null)
                {
                    string text = Encoding.UTF8.GetString(data);
                    // ParseObjMesh does not catch parse errors, so a malformed OBJ throws out of
                    // this getter and leaves the cache null.
                    leftArmMesh = ParseObjMesh(text, "BHL_HevArmLeft");
                }
            }
            return leftArmMesh;
        }

        public static Mesh GetRightArmMesh()
        {
            if (rightArmMesh == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.hev_arm_right.obj");
                if (data != null)
                {
                    string text = Encoding.UTF8.GetString(data);
                    rightArmMesh = ParseObjMesh(text, "BHL_HevArmRight");
                }
            }
            return rightArmMesh;
        }

        public static Mesh GetLegMesh()
        {
            if (legMesh == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.hev_kick_leg.obj");
                if (data != null)
                {
                    string text = Encoding.UTF8.GetString(data);
                    legMesh = ParseObjMesh(text, "BHL_HevKickLeg");
                }
            }
            return legMesh;
        }

        public static Texture2D GetArmsAtlasTexture()
        {
            if (armsAtlasTexture == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.hev_arms_atlas.png");
                if (data != null)
                {
                    // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                    // decoded PNG's dimensions. Passing false means no mipmaps are generated.
                    armsAtlasTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    ImageConversion.LoadImage(armsAtlasTexture, data);
                    armsAtlasTexture.filterMode = FilterMode.Bilinear;
                }
            }
            return armsAtlasTexture;
        }

        public static Texture2D GetLegAtlasTexture()
        {
            if (legAtlasTexture == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.hev_leg_atlas.png");
                if (data != null)
                {
                    legAtlasTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    ImageConversion.LoadImage(legAtlasTexture, data);
                    legAtlasTexture.filterMode = FilterMode.Bilinear;
                }
            }
            return legAtlasTexture;
        }

        public static AudioClip GetKnuckleSFX()
        {
            if (sfxKnuckle == null)
            {
                // Same lazy pattern as the meshes. WavToAudioClip returns null on failure, and
                // that also leaves the cache empty for a later retry.
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.knuckle.wav");
                if (data != null)
                {
                    sfxKnuckle = WavToAudioClip(data, "bhl_knuckle");
                }
            }
            return sfxKnuckle;
        }

        public static AudioClip GetKickSFX()
        {
            if (sfxKick == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.kick.wav");
                if (data != null)
                {
                    sfxKick = WavToAudioClip(data, "bhl_kick");
                }
            }
            return sfxKick;
        }

        public static AudioClip GetPunchSwingSFX()
        {
            if (sfxPunchSwing == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.punch_swing.wav");
                if (data != null)
                {
                    sfxPunchSwing = WavToAudioClip(data, "bhl_punch_swing");
                }
            }
            return sfxPunchSwing;
        }

        public static AudioClip GetHitHeavySFX()
        {
            if (sfxPunchHitHeavy == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.punch_hit_heavy.wav");
                if (data != null)
                {
                    sfxPunchHitHeavy = WavToAudioClip(data, "bhl_hit_heavy");
                }
            }
            return sfxPunchHitHeavy;
        }

        public static AudioClip GetBoneSnapSFX()
        {
            if (sfxBoneSnap == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.bone_snap.wav");
                if (data != null)
                {
                    sfxBoneSnap = WavToAudioClip(data, "bhl_bone_snap");
                }
            }
            return sfxBoneSnap;
        }

        /// <summary>
        /// Makes sure all three hit clips are loaded, then returns one at random. A clip that
        /// failed to load stays null, and picking it returns null, so callers must handle a null
        /// clip.
        /// </summary>
        public static AudioClip GetRandomPunchSFX()
        {
            if (sfxPunchHit1 == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.punch_hit1.wav");
                if (data != null)
                {
                    sfxPunchHit1 = WavToAudioClip(data, "bhl_hit_dirt1");
                }
            }
            if (sfxPunchHit2 == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.punch_hit2.wav");
                if (data != null)
                {
                    sfxPunchHit2 = WavToAudioClip(data, "bhl_hit_dirt2");
                }
            }
            if (sfxPunchHit3 == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.punch_hit3.wav");
                if (data != null)
                {
                    sfxPunchHit3 = WavToAudioClip(data, "bhl_hit_dirt3");
                }
            }

            // Random.value lies in [0, 1]. Values below 0.33 pick clip 1, values from 0.33 up to
            // 0.66 pick clip 2, and the rest pick clip 3; for example, r = 0.5 returns
            // sfxPunchHit2. The last band is slightly wider, so clip 3 comes up marginally more
            // often.
            float r = UnityEngine.Random.value;
            if (r < 0.33f)
            {
                return sfxPunchHit1;
            }
            if (r < 0.66f)
            {
                return sfxPunchHit2;
            }
            return sfxPunchHit3;
        }

        /// <summary>
        /// Minimal OBJ reader: it collects positions (v) and texture coordinates (vt), then builds
        /// one triangle per face line (f) from its first three corners. OBJ indexes positions and
        /// UVs separately, while Unity needs one shared index per vertex, so each distinct
        /// position/UV pair becomes its own output vertex. Normal lines and all other line types
        /// are ignored, and normals are recomputed at the end.
        /// </summary>
        public static Mesh ParseObjMesh(string objText, string meshName)
        {
            List<Vector3> fileVertices = new List<Vector3>();
            List<Vector2> fileUvs = new List<Vector2>();

            List<Vector3> newVertices = new List<Vector3>();
            List<Vector2> newUvs = new List<Vector2>();
            List<int> newTriangles = new List<int>();

            // Maps a packed (position index, UV index) pair to its output vertex, so repeated
            // corners share one vertex and UV seams split into separate ones.
            Dictionary<long, int> indexMap = new Dictionary<long, int>();

            using (StringReader reader = new StringReader(objText))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Trimming lets indented lines match. The trailing space in each prefix keeps
                    // "v " from matching "vt " or "vn " lines.
                    line = line.Trim();
                    if (line.StartsWith("v "))
                    {
                        string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 4)
                        {
                            // Invariant culture makes decimal points parse the same way on
                            // machines whose locale uses commas.
                            float x = float.Parse(parts[1], CultureInfo.InvariantCulture);
                            float y = float.Parse(parts[2], CultureInfo.InvariantCulture);
                            float z = float.Parse(parts[3], CultureInfo.InvariantCulture);
                            fileVertices.Add(new Vector3(x, y, z));
                        }
                    }
                    else if (line.StartsWith("vt "))
                    {
                        string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 3)
                        {
                            float u = float.Parse(parts[1], CultureInfo.InvariantCulture);
                            float v = float.Parse(parts[2], CultureInfo.InvariantCulture);
                            fileUvs.Add(new Vector2(u, v));
                        }
                    }
                    else if (line.StartsWith("f "))
                    {
                        string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // A face line needs the tag plus at least three corners; shorter face
                        // lines are skipped.
                        if (parts.Length >= 4)
                        {
                            int[] faceIndices = new int[3];
                            for (int i = 0; i < 3; i++)
                            {
                                // A corner is written "v", "v/vt", "v//vn" or "v/vt/vn". OBJ
                                // indices are 1-based, hence the -1, and a missing or empty UV
                                // field gives -1.
                                string[] attributes = parts[i + 1].Split('/');
                                int vertexIndex = int.Parse(attributes[0]) - 1;
                                int uvIndex = (attributes.Length > 1 && !string.IsNullOrEmpty(attributes[1])) ? int.Parse(attributes[1]) - 1 : -1;

                                // Packs both indices into one long: the position goes in the high
                                // 32 bits and UV index + 1 in the low 32, so "no UV" (-1) becomes
                                // 0. For example, corner "5/3" gives vertexIndex 4 and uvIndex 2,
                                // so the key is (4 << 32) | 3.
                                long key = ((long)vertexIndex << 32) | (uint)(uvIndex + 1);
                                int newIndex;
                                if (!indexMap.TryGetValue(key, out newIndex))
                                {
                                    // A new pair takes the next free output slot, which keeps
                                    // newVertices and newUvs the same length.
                                    newIndex = newVertices.Count;
                                    indexMap[key] = newIndex;

                                    // Positions must be declared earlier in the file than any face
                                    // that uses them; an index past fileVertices throws.
                                    newVertices.Add(fileVertices[vertexIndex]);
                                    // An absent or out-of-range UV falls back to (0, 0) instead of
                                    // throwing.
                                    if (uvIndex >= 0 && uvIndex < fileUvs.Count)
                                    {
                                        newUvs.Add(fileUvs[uvIndex]);
                                    }
                                    else
                                    {
                                        newUvs.Add(Vector2.zero);
                                    }
                                }
                                faceIndices[i] = newIndex;
                            }
                            newTriangles.Add(faceIndices[0]);
                            newTriangles.Add(faceIndices[1]);
                            newTriangles.Add(faceIndices[2]);
                        }
                    }
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = meshName;
            // Vertices go in before triangles because SetTriangles checks indices against the
            // current vertex count.
            mesh.SetVertices(newVertices);
            mesh.SetTriangles(newTriangles, 0);
            mesh.SetUVs(0, newUvs);
            // Normals are derived from the triangles because vn data was never read. Bounds are
            // refreshed for culling.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Converts an uncompressed PCM WAV byte array into an AudioClip. Channel count, sample
        /// rate and bit depth are read at fixed offsets 22, 24 and 34, which assumes the fmt chunk
        /// comes first after the 12-byte RIFF header. The data chunk is then found by walking the
        /// chunks from offset 12. Any exception, such as from a truncated file, is logged as a
        /// warning and yields null, and so does a file with no data chunk.
        /// </summary>
        public static AudioClip WavToAudioClip(byte[] wavData, string clipName)
        {
            try
            {
                int channels = BitConverter.ToInt16(wavData, 22);
                int sampleRate = BitConverter.ToInt32(wavData, 24);
                int bitsPerSample = BitConverter.ToInt16(wavData, 34);

                int dataChunkPos = 12;
                // The walk stops once fewer than 8 bytes remain, because every chunk header is a
                // 4-byte id followed by a 4-byte size.
                while (dataChunkPos < wavData.Length - 8)
                {
                    string chunkId = Encoding.ASCII.GetString(wavData, dataChunkPos, 4);
                    int chunkSize = BitConverter.ToInt32(wavData, dataChunkPos + 4);

                    if (chunkId == "data")
                    {
                        dataChunkPos += 8;
                        // This counts samples across all channels. For example, 16-bit stereo with
                        // a 176400-byte data chunk gives 176400 / 2 = 88200 samples. A
                        // bitsPerSample under 8 makes the divisor zero, which throws and is caught
                        // below.
                        int sampleCount = chunkSize / (bitsPerSample / 8);
                        float[] samples = new float[sampleCount];

                        if (bitsPerSample == 16)
                        {
                            for (int i = 0; i < sampleCount; i++)
                            {
                                short sample = BitConverter.ToInt16(wavData, dataChunkPos + i * 2);
                                // Signed 16-bit values map to [-1, 1): -32768 becomes -1.0 and
                                // 32767 becomes about 0.99997.
                                samples[i] = sample / 32768f;
                            }
                        }
                        else if (bitsPerSample == 8)
                        {
                            for (int i = 0; i < sampleCount; i++)
                            {
                                byte sample = wavData[dataChunkPos + i];
                                // 8-bit WAV is unsigned with silence at 128, so 0 becomes -1.0,
                                // 128 becomes 0 and 255 becomes about 0.992.
                                samples[i] = (sample - 128) / 128f;
                            }
                        }

                        // lengthSamples counts per channel, so the interleaved count is divided by
                        // channels: 88200 stereo samples at 44100 Hz give 44100 frames, which is
                        // one second. Passing false builds the whole clip in memory, and SetData
                        // then fills it from offset 0.
                        AudioClip clip = AudioClip.Create(clipName, sampleCount / channels, channels, sampleRate, false);
                        clip.SetData(samples, 0);
                        return clip;
                    }
                    // A chunk of odd size is followed by a pad byte.
                    dataChunkPos += 8 + chunkSize + (chunkSize & 1);
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[UnarmedCombat] Error parsing WAV {clipName}: {e.Message}");
            }
            return null;
        }
    }
}
