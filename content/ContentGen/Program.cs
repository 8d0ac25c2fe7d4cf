/*
 * Generates the game's content at build time, taking an XNB output directory and a PNG directory
 * as its two arguments. Textures hand-encode placeholder PNGs: raw RGBA scanlines, zlib-compressed
 * and wrapped in CRC-checked chunks. Sounds and effects become payload callbacks that Xnb frames
 * as uncompressed XNB files. OutDir is static state read by every Xnb call, so Main sets it before
 * writing anything.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ContentGen
{
    /// <summary>
    /// Writes the content MGCB can't build here (levels, models, sounds, effects) as .xnb files, and the
    /// placeholder textures as .png files that MGCB then builds (content/Content.mgcb lists them).
    /// Usage: ContentGen xnbOutputDir pngOutputDir
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Root directory for every Xnb call; asset names may contain subfolders, which Xnb
        /// creates.
        /// </summary>
        public static string OutDir;

        public static void Main(string[] args)
        {
            OutDir = args[0];
            Textures(args[1]);
            Sounds();
            Effects();
            Models.Write();
            Levels.Write();
        }//method

        /// <summary>
        /// One uncompressed DesktopGL XNB: header, the type readers (index 1 is the primary object's),
        /// the shared resource count, then the payload (which starts with the primary object's reader index).
        /// </summary>
        public static void Xnb(string asset, string[] readers, int sharedCount, Action<BinaryWriter> payload)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The header is magic plus platform letter (4 bytes), version 5, flags 0
            // (uncompressed), then an int32 file size written as 0 and patched after the payload.
            w.Write(Encoding.ASCII.GetBytes("XNBd"));
            w.Write((byte)5);
            w.Write((byte)0);
            w.Write(0);
            w.Write7BitEncodedInt(readers.Length);
            foreach (string r in readers)
            {
                w.Write(r);
                // Each reader name is followed by its int32 version, always 0 here.
                w.Write(0);
            }
            w.Write7BitEncodedInt(sharedCount);
            payload(w);
            w.Flush();
            // Offset 6 is the size placeholder (4 magic bytes, version, flags). Moving Position
            // does not truncate, and ToArray below still returns the whole stream.
            ms.Position = 6;
            w.Write((int)ms.Length);
            string path = Path.Combine(OutDir, asset + ".xnb");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ms.ToArray());
        }//method

        #region Textures
        /// <summary>
        /// Flat placeholders at the sizes the code expects (RGBA); Splash/LoadBG is the frame drawn over the
        /// load bar's fill, so its middle is transparent. UI/voxelAtlas has one material colour
        /// per row (Draws.BlockColors), side | top | bottom columns shaded 0.85 | 1 | 0.7.
        /// </summary>
        static void Textures(string dir)
        {
            Png(dir, "UI/HUD", 256, 256, 0xFFFFFF20);
            Png(dir, "UI/HUDhitDirection", 256, 256, 0xFF202060);
            Png(dir, "UI/HUDreloadBG", 64, 64, 0xFFFFFF40);
            Png(dir, "UI/HUDreloadFG", 64, 64, 0xFFFFFFA0);
            Png(dir, "UI/gunBG", 400, 39, 0x283040D0);
            Png(dir, "UI/MyFace", 64, 64, 0xC08060FF);
            Png(dir, "UI/IconHost", 32, 32, 0xFFD700FF);
            Png(dir, "UI/IconMic", 32, 32, 0x40C040FF);
            Png(dir, "UI/AutoLockIcon", 64, 64, 0xFFFFFFA0);
            Png(dir, "UI/IconMG", 400, 39, 0x7090B0FF);
            Png(dir, "UI/IconShotgun", 400, 39, 0xB08050FF);
            Png(dir, "UI/IconSniper", 400, 39, 0x60A070FF);
            Png(dir, "UI/BoxArtBlocksAndTanks", 320, 240, 0x3060A0FF);
            Png(dir, "UI/BoxArtBlocksAndBigRobots", 320, 240, 0xA03030FF);
            Png(dir, "UI/BoxArtBlocksEditor", 320, 240, 0x30A050FF);
            Png(dir, "UI/controlsBLOCK4", 760, 680, 0x202830E0);
            Png(dir, "UI/GameNameBlock4", 400, 100, 0xE0A020FF);
            Png(dir, "UI/LevelThumb0", 256, 144, 0x008C00FF);
            Png(dir, "UI/LevelThumb1", 256, 144, 0xFFB93AFF);
            Png(dir, "UI/LevelThumb2", 256, 144, 0x606060FF);
            Png(dir, "Splash/Splash", 512, 256, 0x10305CFF);
            // This draws a 2-pixel grey border: columns 0-1 and 398-399, rows 0-1 and 22-23. Every
            // other pixel returns 0, fully transparent.
            Png(dir, "Splash/LoadBG", 400, 24, 0, (x, y) => x < 2 || x > 397 || y < 2 || y > 21 ? 0x808080FFu : 0);
            Png(dir, "Splash/LoadInside", 400, 24, 0xE0E0E0FF);
            uint[] rows = { 0xFFB93A, 0x008C00, 0x3CB371, 0xFFFFFF, 0x734512, 0x007700, 0x805214, 0x000000,
                0xFF1600, 0xFFA200, 0x262626, 0x888888, 0xFF8800, 0x005DFF, 0xAD0600, 0xFF00FE };
            float[] shade = { 0.85f, 1f, 0.7f };
            Png(dir, "UI/voxelAtlas", 48, 256, 0, (x, y) =>
            {
                // The 256 rows split into 16 blocks of 16, one per colour, and the 48 columns into
                // 3 shades. For example, white in a side column gives 255*0.85=216.75, truncated
                // to 216, so 0xD8D8D8FF.
                uint c = rows[y / 16];
                float s = shade[x / 16];
                return (uint)((int)((c >> 16) * s) << 24 | (int)((c >> 8 & 255) * s) << 16 | (int)((c & 255) * s) << 8 | 255);
            });
        }//method

        /// <summary>
        /// When pixel is given, it replaces rgba for every pixel.
        /// </summary>
        static void Png(string dir, string asset, int width, int height, uint rgba, Func<int, int, uint> pixel = null)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                // Each scanline starts with filter type 0 (none), then 4 bytes per pixel: R, G, B,
                // A from the high byte down.
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    uint c = pixel == null ? rgba : pixel(x, y);
                    raw.Write(new[] { (byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c });
                }
            }
            var z = new MemoryStream();
            // leaveOpen keeps z readable after disposing the zlib stream, and disposing is what
            // flushes the final compressed block.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
                raw.WriteTo(zs);
            var header = new byte[13];
            BigEndian(header, 0, width);
            BigEndian(header, 4, height);
            // Bit depth 8 and colour type 6 (RGBA); bytes 10-12 stay 0 for the compression, filter
            // and interlace methods.
            header[8] = 8;
            header[9] = 6;
            string path = Path.Combine(dir, asset + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var f = File.Create(path);
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            PngChunk(f, "IHDR", header);
            PngChunk(f, "IDAT", z.ToArray());
            PngChunk(f, "IEND", new byte[0]);
        }//method

        static void PngChunk(Stream f, string type, byte[] data)
        {
            // A chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, hence the
            // extra 12 bytes.
            var b = new byte[data.Length + 12];
            BigEndian(b, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            // The CRC covers type and data only, not the length field or the CRC slot itself.
            for (int i = 4; i < b.Length - 4; i++)
            {
                crc ^= b[i];
                // The expression (uint)-(int)(crc & 1) is all ones when the low bit is set and 0
                // otherwise, so the polynomial is XORed in without a branch.
                for (int k = 0; k < 8; k++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            // CRC-32 ends by inverting all bits.
            BigEndian(b, b.Length - 4, (int)~crc);
            f.Write(b);
        }//method

        /// <summary>
        /// Writes most significant byte first, as PNG requires for lengths, sizes and CRCs.
        /// </summary>
        static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }//method
        #endregion

        #region Sounds
        const int Rate = 22050;

        /// <summary>
        /// Short placeholder sounds, 16-bit mono PCM. The looped ones (FireMG, chopper0, the music) loop whole.
        /// </summary>
        static void Sounds()
        {
            // A fixed seed makes the noise, and so the written files, identical on every run.
            var noise = new Random(7);
            Func<double> n = () => noise.NextDouble() * 2 - 1;
            // Each lambda gets the sample time in seconds and returns an amplitude that Sound
            // clamps to -1..1.
            Sound("SFX/FireRocket", 0.5, t => n() * 0.5 * (1 - t / 0.5) + Math.Sin(t * 900 * (1 - t)) * 0.3);
            Sound("SFX/ExplosionRocket", 0.8, t => n() * Math.Exp(-t * 5) * 0.8);
            Sound("SFX/ExplosionTank", 1.2, t => (n() * 0.7 + Math.Sin(t * 300)) * Math.Exp(-t * 3) * 0.6);
            Sound("SFX/Kaching", 0.4, t => Math.Sin(t * Math.PI * 2 * (t < 0.1 ? 1320 : 1760)) * Math.Exp(-t * 6) * 0.5);
            Sound("SFX/Shotgun", 0.3, t => n() * Math.Exp(-t * 12) * 0.9);
            Sound("SFX/Laser", 0.3, t => Math.Sin(t * Math.PI * 2 * (2000 - 4000 * t)) * (1 - t / 0.3) * 0.5);
            Sound("SFX/FireMG", 0.1, t => n() * Math.Exp(-t * 40) * 0.7);
            Sound("SFX/chopper0", 0.5, t => (n() * 0.5 + Math.Sin(t * 2 * Math.PI * 60)) * Math.Pow(Math.Abs(Math.Sin(t * Math.PI * 8)), 4) * 0.6);
            double[] notes = { 220, 277.18, 329.63, 440, 329.63, 277.18, 246.94, 196 };
            // The note index changes every half second, so the 8 notes last 4 s and the 8 s clip
            // plays them twice. Each note's volume falls from 1 to 0.3, over a steady 55 Hz bass.
            Sound("Musics/Rock5songsSoundtrack", 8, t => Math.Sin(t * 2 * Math.PI * notes[(int)(t * 2) % 8]) * 0.2 * (1 - (t * 2 % 1) * 0.7)
                + Math.Sin(t * 2 * Math.PI * 55) * 0.15);
        }//method

        static void Sound(string asset, double seconds, Func<double, double> wave)
        {
            // For example, 0.5 s gives 11025 samples.
            int count = (int)(seconds * Rate);
            Xnb(asset, new[] { "Microsoft.Xna.Framework.Content.SoundEffectReader" }, 0, w =>
            {
                // The leading 1 is the primary object's reader index. Then comes an 18-byte format
                // block: PCM tag 1, one channel, the rate, byte rate Rate*2 = 44100, block align
                // 2, 16 bits and extra size 0.
                w.Write7BitEncodedInt(1);
                w.Write(18);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(Rate);
                w.Write(Rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write((short)0);
                // The data length is in bytes, two per sample.
                w.Write(count * 2);
                for (int i = 0; i < count; i++)
                    w.Write((short)(Math.Clamp(wave((double)i / Rate), -1, 1) * 32000));
                // Loop start 0 and loop length count make the whole clip the loop, followed by its
                // duration in milliseconds (0.5 s gives 500).
                w.Write(0);
                w.Write(count);
                w.Write((int)(seconds * 1000));
            });
        }//method
        #endregion

        /// <summary>
        /// Effects/Sky and Effects/NVIDIA/FXAA: EffectReader payload = int32 length + the MGFX bytes of the
        /// engine's BlockShader writer.
        /// </summary>
        static void Effects()
        {
            Effect("Effects/Sky", BlockShader.Effects.SkyBytes());
            Effect("Effects/NVIDIA/FXAA", BlockShader.Effects.FxaaBytes());
        }//method

        static void Effect(string asset, byte[] mgfx)
        {
            Xnb(asset, new[] { "Microsoft.Xna.Framework.Content.EffectReader" }, 0, w =>
            {
                // Reader index 1, then the MGFX bytes prefixed by their int32 length.
                w.Write7BitEncodedInt(1);
                w.Write(mgfx.Length);
                w.Write(mgfx);
            });
        }//method
    }//class
}//namespace
