using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace DungeonSizeLimiter.Combat
{
    /// <summary>
    /// Runtime loader for HEV costume meshes, atlases, and WAV audio samples.
    /// </summary>
    public static class CombatAssetLoader
    {
        private static Mesh leftArmMesh;
        private static Mesh rightArmMesh;
        private static Mesh legMesh;

        private static Texture2D armsAtlasTexture;
        private static Texture2D legAtlasTexture;

        private static AudioClip sfxKnuckle;
        private static AudioClip sfxKick;
        private static AudioClip sfxPunchHitHeavy;
        private static AudioClip sfxPunchHit1;
        private static AudioClip sfxPunchHit2;
        private static AudioClip sfxPunchHit3;
        private static AudioClip sfxPunchSwing;
        private static AudioClip sfxBoneSnap;

        /// <summary>
        /// Returns null, after logging, when the resource is missing or reading fails; callers skip
        /// loading on null.
        /// </summary>
        private static byte[] ReadResourceBytes(string resourceName)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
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
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[UnarmedCombat] Failed to read resource {resourceName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Loaded on first call and then cached; a failed load leaves the field null, so the next
        /// call tries again.
        /// </summary>
        public static Mesh GetLeftArmMesh()
        {
            if (leftArmMesh == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.hev_arm_left.obj");
                if (data != null)
                {
                    string objText = System.Text.Encoding.UTF8.GetString(data);
                    leftArmMesh = ParseObjMesh(objText, "BHL_HevArmLeft");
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
                    string objText = System.Text.Encoding.UTF8.GetString(data);
                    rightArmMesh = ParseObjMesh(objText, "BHL_HevArmRight");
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
                    string objText = System.Text.Encoding.UTF8.GetString(data);
                    legMesh = ParseObjMesh(objText, "BHL_HevKickLeg");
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
                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image.
                    armsAtlasTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    armsAtlasTexture.LoadImage(data);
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
                    legAtlasTexture.LoadImage(data);
                    legAtlasTexture.filterMode = FilterMode.Bilinear;
                }
            }
            return legAtlasTexture;
        }

        public static AudioClip GetKnuckleSFX()
        {
            if (sfxKnuckle == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.knuckle.wav");
                if (data != null) sfxKnuckle = WavToAudioClip(data, "bhl_knuckle");
            }
            return sfxKnuckle;
        }

        public static AudioClip GetKickSFX()
        {
            if (sfxKick == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.kick.wav");
                if (data != null) sfxKick = WavToAudioClip(data, "bhl_kick");
            }
            return sfxKick;
        }

        public static AudioClip GetPunchSwingSFX()
        {
            if (sfxPunchSwing == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.punch_swing.wav");
                if (data != null) sfxPunchSwing = WavToAudioClip(data, "bhl_punch_swing");
            }
            return sfxPunchSwing;
        }

        public static AudioClip GetHitHeavySFX()
        {
            if (sfxPunchHitHeavy == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.punch_hit_heavy.wav");
                if (data != null) sfxPunchHitHeavy = WavToAudioClip(data, "bhl_hit_heavy");
            }
            return sfxPunchHitHeavy;
        }

        public static AudioClip GetBoneSnapSFX()
        {
            if (sfxBoneSnap == null)
            {
                byte[] data = ReadResourceBytes("DungeonSizeLimiter.Resources.bone_snap.wav");
                if (data != null) sfxBoneSnap = WavToAudioClip(data, "bhl_bone_snap");
            }
            return sfxBoneSnap;
        }

        /// <summary>
        /// All three hits are loaded before picking; any that failed to load comes back as null.
        /// </summary>
        public static AudioClip GetRandomPunchSFX()
        {
            if (sfxPunchHit1 == null)
            {
                byte[] d1 = ReadResourceBytes("DungeonSizeLimiter.Resources.punch_hit1.wav");
                if (d1 != null) sfxPunchHit1 = WavToAudioClip(d1, "bhl_hit_dirt1");
            }
            if (sfxPunchHit2 == null)
            {
                byte[] d2 = ReadResourceBytes("DungeonSizeLimiter.Resources.punch_hit2.wav");
                if (d2 != null) sfxPunchHit2 = WavToAudioClip(d2, "bhl_hit_dirt2");
            }
            if (sfxPunchHit3 == null)
            {
                byte[] d3 = ReadResourceBytes("DungeonSizeLimiter.Resources.punch_hit3.wav");
                if (d3 != null) sfxPunchHit3 = WavToAudioClip(d3, "bhl_hit_dirt3");
            }

            float r = UnityEngine.Random.value;
            // The thresholds give about a third to each clip; 0.66 and above, including the
            // slightly larger last band, gets the third.
            if (r < 0.33f) return sfxPunchHit1;
            else if (r < 0.66f) return sfxPunchHit2;
            return sfxPunchHit3;
        }

        /// <summary>
        /// Reads only "v", "vt" and "f" lines. Only the first three corners of a face are used, so
        /// larger polygons lose their remaining corners. Vertex indices are 1-based and must be
        /// positive.
        /// </summary>
        public static Mesh ParseObjMesh(string objText, string meshName)
        {
            var verticesList = new List<Vector3>();
            var uvsList = new List<Vector2>();

            var finalVertices = new List<Vector3>();
            var finalUVs = new List<Vector2>();
            var finalTriangles = new List<int>();
            // Each distinct vertex/UV pair becomes one output vertex, because a Unity vertex
            // carries a single UV.
            var indexMap = new Dictionary<long, int>();

            using (StringReader reader = new StringReader(objText))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.StartsWith("v "))
                    {
                        var parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 4)
                        {
                            float x = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                            float y = float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                            float z = float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                            verticesList.Add(new Vector3(x, y, z));
                        }
                    }
                    else if (line.StartsWith("vt "))
                    {
                        var parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 3)
                        {
                            float u = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                            float v = float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                            uvsList.Add(new Vector2(u, v));
                        }
                    }
                    else if (line.StartsWith("f "))
                    {
                        var parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 4)
                        {
                            int[] faceIndices = new int[3];
                            for (int i = 0; i < 3; i++)
                            {
                                var vtxRef = parts[i + 1];
                                var stVals = vtxRef.Split('/');
                                int vIdx = int.Parse(stVals[0]) - 1;
                                // A missing UV index ("7" or "7//3") becomes -1.
                                int tIdx = stVals.Length > 1 && !string.IsNullOrEmpty(stVals[1]) ? int.Parse(stVals[1]) - 1 : -1;

                                // Vertex index in the high 32 bits, UV index + 1 in the low bits;
                                // "5/2" gives vIdx 4 and tIdx 1, so the key is (4 << 32) | 2.
                                long mapKey = ((long)vIdx << 32) | (uint)(tIdx + 1);
                                if (!indexMap.TryGetValue(mapKey, out int mappedIdx))
                                {
                                    mappedIdx = finalVertices.Count;
                                    indexMap[mapKey] = mappedIdx;
                                    finalVertices.Add(verticesList[vIdx]);
                                    // A UV index out of range falls back to (0,0) instead of
                                    // throwing.
                                    if (tIdx >= 0 && tIdx < uvsList.Count)
                                        finalUVs.Add(uvsList[tIdx]);
                                    else
                                        finalUVs.Add(Vector2.zero);
                                }
                                faceIndices[i] = mappedIdx;
                            }
                            finalTriangles.Add(faceIndices[0]);
                            finalTriangles.Add(faceIndices[1]);
                            finalTriangles.Add(faceIndices[2]);
                        }
                    }
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = meshName;
            // Set vertices before triangles, or SetTriangles rejects indices past the current
            // vertex count.
            mesh.SetVertices(finalVertices);
            mesh.SetTriangles(finalTriangles, 0);
            mesh.SetUVs(0, finalUVs);
            // Normals come from the face layout; any normals in the file are ignored.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Reads channels, rate and bit depth from fixed offsets 22, 24 and 34, which assumes the
        /// fmt chunk comes first. Handles 16-bit and 8-bit PCM only. Returns null on error or when
        /// there is no "data" chunk.
        /// </summary>
        public static AudioClip WavToAudioClip(byte[] wavData, string clipName)
        {
            try
            {
                int channels = BitConverter.ToInt16(wavData, 22);
                int sampleRate = BitConverter.ToInt32(wavData, 24);
                int bitsPerSample = BitConverter.ToInt16(wavData, 34);

                // Chunks start right after the 12-byte RIFF/WAVE header.
                int dataOffset = 12;
                while (dataOffset < wavData.Length - 8)
                {
                    string chunkId = System.Text.Encoding.ASCII.GetString(wavData, dataOffset, 4);
                    int chunkSize = BitConverter.ToInt32(wavData, dataOffset + 4);
                    if (chunkId == "data")
                    {
                        dataOffset += 8;
                        // Counts samples across all channels; 1000 bytes at 16-bit gives 500
                        // samples.
                        int sampleCount = chunkSize / (bitsPerSample / 8);
                        float[] audioSamples = new float[sampleCount];

                        if (bitsPerSample == 16)
                        {
                            for (int i = 0; i < sampleCount; i++)
                            {
                                short sampleShort = BitConverter.ToInt16(wavData, dataOffset + i * 2);
                                // 16-bit samples are signed; dividing by 32768 maps them to [-1,
                                // 1).
                                audioSamples[i] = sampleShort / 32768.0f;
                            }
                        }
                        else if (bitsPerSample == 8)
                        {
                            for (int i = 0; i < sampleCount; i++)
                            {
                                byte sb = wavData[dataOffset + i];
                                // 8-bit samples are unsigned with 128 as silence, so 0 becomes
                                // -1.0 and 255 becomes about 0.99.
                                audioSamples[i] = (sb - 128) / 128.0f;
                            }
                        }

                        // Unity takes a length in frames per channel, so interleaved stereo halves
                        // the sample count.
                        AudioClip clip = AudioClip.Create(clipName, sampleCount / channels, channels, sampleRate, false);
                        clip.SetData(audioSamples, 0);
                        return clip;
                    }
                    // Skips the 8-byte header plus the chunk body to reach the next chunk.
                    dataOffset += 8 + chunkSize;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[UnarmedCombat] Error parsing WAV {clipName}: {ex.Message}");
            }
            return null;
        }
    }
}
