using System;
using System.IO;
using BlockData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace ContentGen
{
    /// <summary>
    /// Levels/L0, L1, L2 and L99 in the layout LevelData, ReadLevel, Column and VertexData read
    /// (gaps/blockdata-and-content.md 6.2; chunk header: int32 chunk x, y, z, FirstReadVertexCount).
    /// Block codes: SandStone 0, Grass 1, Maximinium 2, Metal1..4 3..6, OreInPaint 7, Paint1..4 8..11,
    /// Lava 12, Wood 13, MaximiniumDecoration 14, Empty 15.
    /// </summary>
    public static class Levels
    {
        const int ChunkSize = 16, Empty = 15;

        public static void Write()
        {
            // Hills of grass over sandstone, three white towers and a red wall.
            Level("Levels/L0", 128, 64, 128, true, (x, z) => Hills(x, z, 10, 6, 0.07),
                (x, z) => Tower(x, z, 30, 30, 34) + Tower(x, z, 96, 40, 42) + Tower(x, z, 60, 100, 30) + Wall(x, z),
                (x, y, z, ground) => y >= ground ? (Wall(x, z) > 0 ? 8 : 3) : y == ground - 1 ? 1 : 0);
            // Sandstone dunes round a striped pyramid.
            Level("Levels/L1", 128, 64, 128, true, (x, z) => Hills(x, z, 6, 4, 0.05), (x, z) => Pyramid(x, z, 64, 64, 26),
                (x, y, z, ground) => y >= ground && y % 4 == 3 ? 9 : 0);
            // A city: flat dark ground and a grid of metal blocks of several heights.
            Level("Levels/L2", 128, 64, 128, true, (x, z) => 4, City,
                (x, y, z, ground) => y < ground ? 10 : y % 6 == 5 ? 11 : 3 + (x / 24 + z / 24) % 4);
            // The intro: low hills (the camera path goes down to y 23), towers and a pyramid off the path.
            Level("Levels/L99", 528, 192, 528, false, (x, z) => Hills(x, z, 6, 4, 0.03),
                (x, z) => Tower(x, z, 60, 60, 60) + Tower(x, z, 100, 440, 48) + Tower(x, z, 420, 80, 56) + Pyramid(x, z, 160, 300, 40),
                (x, y, z, ground) => y >= ground ? (y % 8 == 7 ? 8 : 3) : y == ground - 1 ? 1 : 0);
        }//method

        static int Hills(int x, int z, int baseHeight, int amplitude, double f)
        {
            return baseHeight + (int)(amplitude * (1 + Math.Sin(x * f) * Math.Cos(z * f * 1.3) + 0.5 * Math.Sin((x + 2 * z) * f * 0.7)));
        }//method

        /// <summary>Top of a 12 x 12 tower centred at (cx, cz), else 0.</summary>
        static int Tower(int x, int z, int cx, int cz, int height)
        {
            return Math.Abs(x - cx) < 6 && Math.Abs(z - cz) < 6 ? height : 0;
        }//method

        static int Wall(int x, int z)
        {
            return x >= 20 && x < 108 && z >= 70 && z < 72 ? 26 : 0;
        }//method

        static int Pyramid(int x, int z, int cx, int cz, int height)
        {
            return Math.Max(0, height - Math.Max(Math.Abs(x - cx), Math.Abs(z - cz)) / 2);
        }//method

        static int City(int x, int z)
        {
            return x % 24 < 14 && z % 24 < 14 && x > 4 && z > 4 ? 12 + (x / 24 * 7 + z / 24 * 13) % 30 : 0;
        }//method

        /// <summary>
        /// Writes one level. Column (x, z) is solid below max(ground, structure) (ground at least 2: above
        /// the water); block(x, y, z, ground) gives each solid cell's code. Columns are stored at full height
        /// when fullHeight (the builder gun can build anywhere), else up to 32 cells above their top.
        /// </summary>
        static void Level(string asset, int sizeX, int sizeY, int sizeZ, bool fullHeight,
            Func<int, int, int> ground, Func<int, int, int> structure, Func<int, int, int, int, int> block)
        {
            var blocks = new MemoryStream();
            var table = new byte[sizeX * sizeZ * 6];
            var tops = new int[sizeX, sizeZ];
            for (int x = 0; x < sizeX; x++)
                for (int z = 0; z < sizeZ; z++)
                {
                    int g = Math.Max(2, ground(x, z)), top = tops[x, z] = Math.Min(Math.Max(g, structure(x, z)), sizeY);
                    int length = fullHeight ? (sizeY + 1) / 2 : Math.Min((sizeY + 1) / 2, (top + 33) / 2);
                    int at = (x * sizeZ + z) * 6;
                    table[at] = (byte)(blocks.Length >> 24);
                    table[at + 1] = (byte)(blocks.Length >> 16);
                    table[at + 2] = (byte)(blocks.Length >> 8);
                    table[at + 3] = (byte)blocks.Length;
                    table[at + 4] = (byte)(length >> 8);
                    table[at + 5] = (byte)length;
                    for (int y = 0; y < length * 2; y += 2)
                        blocks.WriteByte((byte)((y < top ? block(x, y, z, g) : Empty) | (y + 1 < top ? block(x, y + 1, z, g) : Empty) << 4));
                }
            var chunks = new Point3D(sizeX / ChunkSize, sizeY / ChunkSize, sizeZ / ChunkSize);
            var baked = new byte[chunks.X, chunks.Y, chunks.Z][];
            Write(asset, sizeX, sizeY, sizeZ, chunks, blocks, table, baked);
            Write(asset, sizeX, sizeY, sizeZ, chunks, blocks, table, Bake(asset, tops));
        }//method

        /// <summary>
        /// Loads the level just written (without vertices) through LevelReader and meshes every chunk with
        /// BlockData's own builder (VertexData.IsRuntime false: CPU only). Returns per chunk [cx, cy, cz] the
        /// baked vertices, 7 bytes each: Word1 (X, Y, Z, W), then the low 3 bytes of the integer in Word3.
        /// Chunks above every column top of their cells and of the cells before them (x - 1, z - 1) have none.
        /// </summary>
        static byte[,,][] Bake(string asset, int[,] tops)
        {
            LevelData.ReadCallback = ReadBlocks;
            Block.Shading.PreCompute();
            BakedVertex.Random = new Random(1);
            LevelData level = new ContentManager(new GameServiceContainer(), Program.OutDir).Load<LevelData>(asset);
            var builder = new VertexDataIndexed(Block.ChunkSize.X * Block.ChunkSize.Y * Block.ChunkSize.Z * 3 * 4);
            var faceInfo = new FaceInfo();
            Point3D c = level.SizeOfChunkArray;
            var baked = new byte[c.X, c.Y, c.Z][];
            for (int cx = 0; cx < c.X; cx++)
                for (int cz = 0; cz < c.Z; cz++)
                {
                    int top = 0;
                    for (int x = Math.Max(0, cx * ChunkSize - 1); x < (cx + 1) * ChunkSize; x++)
                        for (int z = Math.Max(0, cz * ChunkSize - 1); z < (cz + 1) * ChunkSize; z++)
                            top = Math.Max(top, tops[x, z]);
                    for (int cy = 0; cy < c.Y && cy * ChunkSize <= top; cy++)
                    {
                        builder.Compile(level.Chunks[cx, cy, cz], false, faceInfo);
                        var bytes = baked[cx, cy, cz] = new byte[builder.CurrentVertexCount * 7];
                        for (int v = 0; v < builder.CurrentVertexCount; v++)
                        {
                            BitConverter.GetBytes(builder.VertexData.VertexData[v].Word1.PackedValue).CopyTo(bytes, v * 7);
                            int word3 = (int)builder.VertexData.VertexData[v].Word3;
                            bytes[v * 7 + 4] = (byte)word3;
                            bytes[v * 7 + 5] = (byte)(word3 >> 8);
                            bytes[v * 7 + 6] = (byte)(word3 >> 16);
                        }
                    }
                }
            Column.ForgetReferenceToData();
            LevelData.Current = null;
            return baked;
        }//method

        /// <summary>
        /// The blocks part of the game's ReadLevel.ReadCB: chunk headers, packed blocks, column table.
        /// </summary>
        static void ReadBlocks()
        {
            LevelData level = LevelData.Current;
            Point3D c = level.SizeOfChunkArray;
            for (int y = 0; y < c.Y; y++)
                for (int x = 0; x < c.X; x++)
                    for (int z = 0; z < c.Z; z++)
                        level.Chunks[x, y, z] = new Chunk(level.input);
            Column.Read(level.input);
            byte[] t = level.input.ReadBytes(level.Size.X * level.Size.Z * 6);
            for (int i = 0; i < level.Size.X * level.Size.Z; i++)
                level.Data[i / level.Size.Z, i % level.Size.Z].FinalizeLoad(t[6 * i] << 24 | t[6 * i + 1] << 16 | t[6 * i + 2] << 8 | t[6 * i + 3], (ushort)(t[6 * i + 4] << 8 | t[6 * i + 5]));
            level.worldDataReady = true;
        }//method

        static void Write(string asset, int sizeX, int sizeY, int sizeZ, Point3D chunks, MemoryStream blocks, byte[] table, byte[,,][] baked)
        {
            int total = 0;
            foreach (byte[] b in baked)
                total += b == null ? 0 : b.Length / 7;
            Program.Xnb(asset, new[] { "BlockData.LevelReader, BlockData" }, 0, w =>
            {
                w.Write7BitEncodedInt(1);
                w.Write(sizeX);
                w.Write(sizeY);
                w.Write(sizeZ);
                w.Write(Math.Max(1, total));
                w.Write(chunks.X);
                w.Write(chunks.Y);
                w.Write(chunks.Z);
                for (int cy = 0; cy < chunks.Y; cy++)
                    for (int cx = 0; cx < chunks.X; cx++)
                        for (int cz = 0; cz < chunks.Z; cz++)
                        {
                            w.Write(cx);
                            w.Write(cy);
                            w.Write(cz);
                            w.Write(baked[cx, cy, cz] == null ? 0 : baked[cx, cy, cz].Length / 7);
                        }
                w.Write((int)blocks.Length);
                blocks.WriteTo(w.BaseStream);
                w.Write(table);
                for (int cy = 0; cy < chunks.Y; cy++)
                    for (int cx = 0; cx < chunks.X; cx++)
                        for (int cz = 0; cz < chunks.Z; cz++)
                            if (baked[cx, cy, cz] != null)
                                w.Write(baked[cx, cy, cz]);
            });
        }//method
    }//class
}//namespace
