/*
 * Reads a packed binary of skinned models. After a magic and version check, two header tables give
 * each pool entry's length and stride, for a float pool and an int pool. Each pool's data is
 * stored as four byte planes. Models follow in order, with bones, then meshes whose arrays name
 * pool entries by index, then clips whose per-bone channels are constants or float pool tracks.
 * Pool entries are decoded only when a kept model asks for them and are then cached for the rest
 * of the load. The whole file must be consumed exactly.
 */
namespace DordaLio {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    // A bounded, sequential reader for DordaLioels.bin.
    public static class AsumaPack {
        public const string FileName = "DordaLioels.bin";
        /// <summary>
        /// The key is the file name without its extension, so a path to a .json file finds the
        /// model stored under its bare name. Throws InvalidDataException when the model is absent.
        /// </summary>
        public static ModelData Model(string jsonName) {
            string key = Path.GetFileNameWithoutExtension(jsonName);
            ModelData found;
            if (!Load(Path.Combine(Media.Assets, FileName), key).TryGetValue(key, out found))
                throw new InvalidDataException(FileName + ": model missing: " + key);
            return found;
        }
        /// <summary>
        /// When only is null every model is returned; otherwise only the model with that exact name
        /// is kept. Every record is still read, so the stream stays aligned.
        /// </summary>
        public static Dictionary<string, ModelData> Load(string file, string only = null) {
            byte[] b = File.ReadAllBytes(file);
            using (BinaryReader r = new BinaryReader(new MemoryStream(b, false), Encoding.UTF8)) {
                if (r.ReadByte() != 'Y' || r.ReadByte() != 'S' || r.ReadByte() != 'P' || r.ReadByte() != '1')
                    throw new InvalidDataException(FileName + ": bad magic");
                int version = r.ReadInt32();
                if (version != 1) throw new InvalidDataException(FileName + ": version " + version);
                int[] fLen, fStride, iLen, iStride;
                // The float heads must come before the int heads, because the planes are read
                // right after and consume bytes in the same order.
                ReadHeads(r, out fLen, out fStride);
                ReadHeads(r, out iLen, out iStride);
                Pools ctx = new Pools();
                // Each Planes constructor skips its data block, so the model records start
                // immediately after both blocks.
                ctx.fLen = fLen; ctx.fPlanes = new Planes(r, b, fLen, fStride); ctx.fPool = new float[fLen.Length][];
                ctx.iLen = iLen; ctx.iPlanes = new Planes(r, b, iLen, iStride); ctx.iPool = new int[iLen.Length][];
                var result = new Dictionary<string, ModelData>();
                int count = r.ReadInt32();
                for (int m = 0; m < count; m++) {
                    string name = r.ReadString();
                    bool keep = only == null || name == only;
                    ModelData model = new ModelData();
                    model.bones = new BoneData[r.ReadInt32()];
                    for (int i = 0; i < model.bones.Length; i++) {
                        BoneData bone = new BoneData();
                        bone.name = r.ReadString(); bone.parent = r.ReadInt32();
                        bone.rest = new PoseData();
                        bone.rest.p = Floats(r, 3); bone.rest.q = Floats(r, 4); bone.rest.s = Floats(r, 3);
                        model.bones[i] = bone;
                    }
                    model.meshes = new MeshData[r.ReadInt32()];
                    for (int i = 0; i < model.meshes.Length; i++) {
                        MeshData mesh = new MeshData();
                        mesh.name = r.ReadString();
                        // A nonzero flag byte means a texture name follows. Otherwise texture is
                        // left null.
                        if (r.ReadByte() != 0) mesh.texture = r.ReadString();
                        mesh.color = Floats(r, r.ReadInt32());
                        // These are pool indices; a negative index gives a null array through
                        // CopyF and CopyI.
                        int v = r.ReadInt32(), n = r.ReadInt32(), uv = r.ReadInt32(), bw = r.ReadInt32();
                        int bi = r.ReadInt32(), tri = r.ReadInt32();
                        if (keep) {
                            mesh.v = CopyF(ctx.GetFloats, v); mesh.n = CopyF(ctx.GetFloats, n); mesh.uv = CopyF(ctx.GetFloats, uv);
                            mesh.bw = CopyF(ctx.GetFloats, bw); mesh.bi = CopyI(ctx.GetInts, bi); mesh.tri = CopyI(ctx.GetInts, tri);
                        }
                        model.meshes[i] = mesh;
                    }
                    model.clips = new ClipData[r.ReadInt32()];
                    for (int i = 0; i < model.clips.Length; i++) {
                        ClipData clip = new ClipData();
                        clip.name = r.ReadString(); clip.duration = r.ReadSingle(); clip.loop = r.ReadByte() != 0;
                        // tracked is the number of bones this clip animates. Frame poses are
                        // allocated only for kept models, but their channel data is read either
                        // way.
                        int frames = r.ReadInt32(), tracked = r.ReadInt32();
                        if (keep) {
                            clip.frames = new FrameData[frames];
                            for (int f = 0; f < frames; f++) {
                                FrameData d = new FrameData();
                                d.bones = new PoseData[tracked];
                                for (int t = 0; t < tracked; t++) {
                                    d.bones[t] = new PoseData(); d.bones[t].p = new float[3]; d.bones[t].q = new float[4]; d.bones[t].s = new float[3];
                                }
                                clip.frames[f] = d;
                            }
                        }
                        for (int t = 0; t < tracked; t++) {
                            // There are ten channels per tracked bone: 0 to 2 are position, 3 to 6
                            // rotation and 7 to 9 scale.
                            for (int c = 0; c < 10; c++) {
                                byte kind = r.ReadByte();
                                float constant = 0f;
                                float[] track = null;
                                int trackIndex = -1;
                                if (kind == 0) { constant = r.ReadSingle(); }
                                else {
                                    trackIndex = r.ReadInt32();
                                    // A track must hold exactly one value per frame, so track[f]
                                    // below cannot run past its end.
                                    if (ctx.fLen[trackIndex] != frames) throw new InvalidDataException(FileName + ": track length " + clip.name);
                                }
                                if (keep) {
                                    if (trackIndex >= 0) track = ctx.GetFloats(trackIndex);
                                    for (int f = 0; f < frames; f++) {
                                        PoseData pose = clip.frames[f].bones[t];
                                        float value = track == null ? constant : track[f];
                                        if (c < 3) pose.p[c] = value; else if (c < 7) pose.q[c - 3] = value; else pose.s[c - 7] = value;
                                    }
                                }
                            }
                        }
                        model.clips[i] = clip;
                    }
                    // A later model with the same name replaces an earlier one.
                    if (keep) result[name] = model;
                }
                // Any leftover byte rejects the whole file, even if every model was read.
                if (r.BaseStream.Position != b.Length) throw new InvalidDataException(FileName + ": trailing bytes");
                return result;
            }
        }
        class Pools { public float[][] fPool; public int[] fLen; public Planes fPlanes; public int[][] iPool; public int[] iLen; public Planes iPlanes;
            /// <summary>
            /// Decodes an entry on first request and returns the same cached array afterwards.
            /// Callers that keep the result get a clone through CopyF and CopyI, so the pool stays
            /// unchanged.
            /// </summary>
            public float[] GetFloats(int e) { if (fPool[e] == null) { float[] d = new float[fLen[e]]; fPlanes.Decode(e, d); fPool[e] = d; } return fPool[e]; }
            public int[] GetInts(int e) { if (iPool[e] == null) { int[] d = new int[iLen[e]]; iPlanes.Decode(e, d); iPool[e] = d; } return iPool[e]; } }
        static void ReadHeads(BinaryReader r, out int[] len, out int[] stride) {
            int count = r.ReadInt32(); len = new int[count]; stride = new int[count];
            for (int i = 0; i < count; i++) { len[i] = r.ReadInt32(); stride[i] = r.ReadInt32(); }
        }
        static float[] Floats(BinaryReader r, int n) { float[] v = new float[n]; for (int i = 0; i < n; i++) v[i] = r.ReadSingle(); return v; }
        static float[] CopyF(Func<int, float[]> pool, int index) { return index < 0 ? null : (float[])pool(index).Clone(); }
        static int[] CopyI(Func<int, int[]> pool, int index) { return index < 0 ? null : (int[])pool(index).Clone(); }
        /// <summary>
        /// Reads pool entries from a byte-plane layout. Byte k of element i of entry e lies at
        /// baseAt + k × total + start[e] + i, with total counting all elements across all entries.
        /// </summary>
        sealed class Planes {
            byte[] b; int baseAt; int total; int[] start; int[] len; int[] stride;
            internal Planes(BinaryReader r, byte[] bytes, int[] len, int[] stride) {
                // total is counted in elements, and each element takes four bytes, one in each
                // plane.
                total = r.ReadInt32(); baseAt = (int)r.BaseStream.Position;
                if (baseAt + 4L * total > bytes.Length) throw new EndOfStreamException(FileName);
                r.BaseStream.Position = baseAt + 4L * total;
                b = bytes; this.len = len; this.stride = stride; start = new int[len.Length];
                int cursor = 0;
                // Entries are packed back to back. With lengths 3 and 5, starts are 0 and 3, and
                // total must equal 8.
                for (int i = 0; i < len.Length; i++) { start[i] = cursor; cursor += len[i]; }
                if (cursor != total) throw new InvalidDataException(FileName + ": pool size");
            }
            internal void Decode(int e, Array dst) {
                int n = len[e], s = stride[e], source = start[e];
                uint[] plain = new uint[n];
                for (int i = 0; i < n; i++) {
                    int p = baseAt + source + i;
                    // Rebuilds a little-endian 32-bit value from one byte in each of the four
                    // planes.
                    plain[i] = (uint)b[p] | ((uint)b[p + total] << 8) | ((uint)b[p + 2 * total] << 16) | ((uint)b[p + 3 * total] << 24);
                }
                // With a positive stride, values are stored as differences from the element s
                // places earlier. For example, with stride 1, stored 5, 2, 3 decode to 5, 7, 10.
                // Uint addition wraps, so any difference decodes without overflow.
                if (s > 0) for (int i = s; i < n; i++) plain[i] += plain[i - s];
                // Copies the raw bits into dst without conversion, so the same decoding fills a
                // float array or an int array.
                Buffer.BlockCopy(plain, 0, dst, 0, n * 4);
            }
        }
    }
}
