/*
 * Tests the block-level data. Each test builds a level file in memory, loads it through
 * ContentManager and the level reader, and checks sizes, cell reads and writes, baked vertices,
 * chunk meshing and number formatting. Load writes a level body inside an XNB wrapper to a temp
 * folder and installs ReadCB, which reads chunks, columns and display data back in the order Load
 * wrote them. Faces turns a builder's vertices into sorted text lines, and Rebuild repeats the
 * incremental rebuild after one cell changes, so MeshChunk can compare it with a full Compile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BlockData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Xunit;

// LevelData.Current, the column bytes and the builders are static: level tests share one collection
[Collection("LevelData")]
public class BlockDataTests
{
	/// <summary>
	/// Writes Levels/L0.xnb (blockdata-and-content.md 6.2; column (0, 0) stores only its 4 lowest
	/// cells) and loads it through ContentManager and LevelReader, meshing on the CPU only.
	/// </summary>
	static LevelData Load(int sx, int sy, int sz, Func<int, int, int, int> type, int[] vertexCounts = null, byte[] vertexBytes = null)
	{
		var body = new BinaryWriter(new MemoryStream());
		// Chunk counts round up to whole 16-cell chunks, and len is the byte count of a full
		// column at two cells per byte; for sizes 16, 16, 32 that gives 1, 1, 2 chunks and 8
		// bytes.
		int cx = (sx + 15) / 16, cy = (sy + 15) / 16, cz = (sz + 15) / 16, len = (sy + 1) / 2, k = 0;
		foreach (int v in new[] { sx, sy, sz, 1, cx, cy, cz })
			body.Write(v);
		// Chunk headers are written in y, x, z order, the order ReadCB builds chunks in, and k
		// walks vertexCounts in that same order.
		for (int y = 0; y < cy; y++) for (int x = 0; x < cx; x++) for (int z = 0; z < cz; z++)
			foreach (int v in new[] { x, y, z, vertexCounts?[k++] ?? 0 })
				body.Write(v);
		body.Write(sx * sz * len);
		for (int x = 0; x < sx; x++) for (int z = 0; z < sz; z++) for (int i = 0; i < len; i++)
			body.Write((byte)(type(x, 2 * i, z) | type(x, 2 * i + 1, z) << 4));
		// Each column gets a 6-byte big-endian record holding its start, then its length. The
		// first column gets 2 bytes (4 cells) at offset 0, and each later column gets len bytes,
		// with the start advancing by len; for sy = 16 the records are 0/2, 8/8, 16/8.
		for (int i = 0, s = 0, l = 2; i < sx * sz; i++, s += len, l = len)
			body.Write(new[] { (byte)(s >> 24), (byte)(s >> 16), (byte)(s >> 8), (byte)s, (byte)(l >> 8), (byte)l });
		body.Write(vertexBytes ?? new byte[0]);

		var xnb = new BinaryWriter(new MemoryStream());
		// The XNB header names one reader; the int after it is the total file size, written as 0
		// here and patched at offset 6 once the length is known.
		xnb.Write("XNBd\u0005\0"u8.ToArray());
		xnb.Write(0);
		xnb.Write((byte)1);
		xnb.Write("BlockData.LevelReader, BlockData");
		xnb.Write(0);
		xnb.Write(new byte[] { 0, 1 });
		xnb.Write(((MemoryStream)body.BaseStream).ToArray());
		xnb.Seek(6, SeekOrigin.Begin);
		xnb.Write((int)xnb.BaseStream.Length);
		string dir = Directory.CreateTempSubdirectory().FullName;
		Directory.CreateDirectory(Path.Combine(dir, "Levels"));
		File.WriteAllBytes(Path.Combine(dir, "Levels", "L0.xnb"), ((MemoryStream)xnb.BaseStream).ToArray());

		// The callback, the builder count and the shading table are set before loading, since
		// ReadCB reads from the reader's input stream during the load.
		LevelData.ReadCallback = ReadCB;
		Chunk.LoadContentRuntime_Finalize(1);
		Block.Shading.PreCompute();
		return new ContentManager(new GameServiceContainer(), dir).Load<LevelData>("Levels/L0");
	}

	/// <summary>
	/// The game's ReadLevel.ReadCB, without its game callbacks.
	/// </summary>
	static void ReadCB()
	{
		LevelData l = LevelData.Current;
		Point3D c = l.SizeOfChunkArray;
		for (int y = 0; y < c.Y; y++) for (int x = 0; x < c.X; x++) for (int z = 0; z < c.Z; z++)
			l.Chunks[x, y, z] = new Chunk(l.input);
		Column.Read(l.input);
		byte[] t = l.input.ReadBytes(l.Size.X * l.Size.Z * 6);
		// Record i belongs to column (i / Size.Z, i % Size.Z), matching Load's x-major loop; the
		// start and length are reassembled big-endian.
		for (int i = 0; i < l.Size.X * l.Size.Z; i++)
			l.Data[i / l.Size.Z, i % l.Size.Z].FinalizeLoad(t[6 * i] << 24 | t[6 * i + 1] << 16 | t[6 * i + 2] << 8 | t[6 * i + 3], (ushort)(t[6 * i + 4] << 8 | t[6 * i + 5]));
		l.worldDataReady = true;
		for (int y = 0; y < c.Y; y++) for (int x = 0; x < c.X; x++)
		{
			for (int z = 0; z < c.Z; z++)
				l.Chunks[x, y, z].Allocate_FirstRead();
			// All chunks of a row are allocated before the row's display data is read, and one
			// builder reads the vertices of every z chunk in that row.
			Chunk.RuntimeBuilders[0].ReadDisplayData_Row(y, x, l.input);
		}
	}

	[Fact]
	public void ReadLevel()
	{
		// 84 bytes make 12 vertices of 7 bytes each, matching the 4 + 8 vertex counts of the two
		// chunks.
		byte[] vertices = Enumerable.Range(0, 12 * 7).Select(i => (byte)(i * 37 + 5)).ToArray();
		LevelData l = Load(16, 16, 32, (x, y, z) => y < 2 ? 1 : 15, new[] { 4, 8 }, vertices);

		Assert.Equal(new Point3D(16, 16, 32), l.Size);
		Assert.Equal(new Point3D(1, 1, 2), l.SizeOfChunkArray);
		Assert.Equal(new Point3D(0, 0, 16), l.Chunks[0, 0, 1].PositionInt);
		Assert.Equal(Block.Type.Grass, l.Get(3, 1, 20));
		Assert.Equal(Block.Type.Empty, l.Get(3, 2, 20));
		Assert.True(l.Chunks[0, 0, 1].Ready && !l.Chunks[0, 0, 1].Empty);
		Assert.Equal(new[] { 4, 8 }, new[] { l.Chunks[0, 0, 0].VertexCount, l.Chunks[0, 0, 1].VertexCount });
		Block.VertexBaking[] read = Chunk.RuntimeBuilders[0].VertexData.VertexData;
		for (int i = 0; i < 12; i++)
		{
			// The first 4 bytes of a vertex are read little-endian into Word1, and the next 3
			// bytes into the low 24 bits of Word3.
			Assert.Equal(BitConverter.ToUInt32(vertices, 7 * i), read[i].Word1.PackedValue);
			Assert.Equal(vertices[7 * i + 4] | vertices[7 * i + 5] << 8 | vertices[7 * i + 6] << 16, (int)read[i].Word3);
		}
	}

	[Fact]
	public void GetAndSetBlocks()
	{
		LevelData l = Load(16, 8, 16, (x, y, z) => y < 2 ? 1 : 15);

		Assert.Equal(Block.Type.Grass, l.Get(15, 1, 15));
		Assert.Equal(Block.Type.Empty, l.Get(15, 2, 15));
		Assert.Equal(Block.Type.Empty, l.Get(-1, 0, 0));
		Assert.Equal(Block.Type.Empty, l.Get(16, 0, 0));
		Assert.False(l.IsSolid(new Point3D(0, -1, 0)));
		// Two cells share a byte: each write keeps the other one
		l.Set(15, 7, 15, Block.Type.Lava);
		l.Set(15, 0, 15, Block.Type.Air);
		Assert.Equal(Block.Type.Lava, l.Get(15, 7, 15));
		Assert.Equal(Block.Type.Empty, l.Get(15, 6, 15));
		Assert.Equal(Block.Type.Grass, l.Get(15, 1, 15));
		Assert.False(l.IsSolid(15, 0, 15));
		// Above the stored height and outside the level, writes are dropped
		l.Set(0, 3, 0, Block.Type.Wood);
		l.Set(0, 4, 0, Block.Type.Wood);
		l.Set(new Point3D(16, 3, 0), Block.Type.Wood);
		Assert.Equal(Block.Type.Wood, l.Get(0, 3, 0));
		Assert.Equal(Block.Type.Empty, l.Get(0, 4, 0));
		Assert.Equal(Block.Type.Empty, l.Get(16, 3, 0));
	}

	/// <summary>
	/// Block, normal and type of each face, checking that it is counter-clockwise seen from outside.
	/// </summary>
	static string[] Faces(VertexDataIndexed b)
	{
		var fi = new FaceInfo();
		var faces = new List<string>();
		for (int f = 0; f < b.CurrentVertexCount; f += b.VertexPerFace)
		{
			fi.IndexOfFirstVertex = f;
			b.VertexData.UnbakeFaceInfo(fi);
			int n = b.VertexData.VertexData[f].UnpackNormal(fi);
			// For even normal codes, the face's recorded cell is stepped back by the normal to
			// name the block the face belongs to.
			Point3D block = n % 2 == 0 ? fi.Block - VertexData.normalsP3[n] : fi.Block;
			Assert.True(Vector3.Dot(Vector3.Cross((fi.P1 - fi.P0).ToVector3, (fi.P2 - fi.P0).ToVector3), VertexData.normalsV3[n]) > 0);
			faces.Add(block.X + " " + block.Y + " " + block.Z + " " + n + " " + ((int)b.VertexData.VertexData[f].Word3 & 15));
		}
		// Sorting lets comparisons ignore the order in which faces were emitted.
		faces.Sort(StringComparer.Ordinal);
		return faces.ToArray();
	}

	/// <summary>
	/// The game's incremental rebuild (ChunkRebuild.Rebuild_Parallel) of one changed cell.
	/// </summary>
	static void Rebuild(VertexDataIndexed b, Chunk ch, FaceInfo fi, Point3D changed, bool added)
	{
		// The count is saved before the reset so the loop still reaches every old face while the
		// kept faces are packed from the start.
		int old = b.CurrentVertexCount;
		b.ResetVertexCount();
		for (int i = 0; i < old; i += b.VertexPerFace)
		{
			fi.IndexOfFirstVertex = i;
			b.VertexData.UnbakeFaceInfo(fi);
			if (fi.StillVisible)
			{
				b.ReArrangeFace(fi);
				b.EndAddFace();
			}
		}
		var dirs = new ListOfNormalCodes();
		// An added cell checks three directions from itself and then from each neighbour; a
		// removed cell checks all six directions from itself only.
		foreach (byte d in added ? new byte[] { 3, 1, 5 } : new byte[] { 3, 1, 5, 2, 0, 4 })
			dirs.Add(d);
		void Check(Point3D p)
		{
			byte t = (byte)LevelData.Current.Get(p);
			Point3D inChunk = p - ch.PositionInt;
			bool countOnly = true;
			b.CheckBlock_InTheseDirections(ch, ref inChunk, ref p, ref t, dirs, ref countOnly, fi);
		}
		Check(changed);
		if (added)
			foreach (byte c in dirs.Data.Where(c => c != 6))
				Check(changed - VertexData.normalsP3[c]);
	}

	[Fact]
	public void MeshChunk()
	{
		LevelData l = Load(16, 16, 16, (x, y, z) => x == 5 && y == 5 && z == 5 ? 1 : 15);
		var fi = new FaceInfo();
		Chunk ch = l.Chunks[0, 0, 0];
		VertexDataIndexed b = Chunk.RuntimeBuilders[0];

		b.Compile(ch, false, fi);
		Assert.Equal(Enumerable.Range(0, 6).Select(n => "5 5 5 " + n + " 1"), Faces(b));
		Block.VertexBaking[] v = b.VertexData.VertexData;
		// Reads bits 4 to 7 of Word3 from the first vertex of the face with that normal, counting
		// 4 vertices per face.
		int Shading(int n) => Enumerable.Range(0, 6).Where(f => v[4 * f].UnpackNormal(fi) == n).Select(f => (int)v[4 * f].Word3 >> 4 & 15).First();
		Assert.True(Shading(0) > Shading(1));

		// The added block hides a face; the recheck of the old block finds its faces already there
		l.Set(4, 5, 5, Block.Type.Paint1);
		Rebuild(b, ch, fi, new Point3D(4, 5, 5), true);
		string[] afterAdd = Faces(b);
		// 6 + 6 faces, minus the two where the blocks touch.
		Assert.Equal(10, afterAdd.Length);
		b.Compile(ch, false, fi);
		Assert.Equal(Faces(b), afterAdd);

		l.Set(5, 5, 5, Block.Type.Air);
		Rebuild(b, ch, fi, new Point3D(5, 5, 5), false);
		Assert.Equal(Enumerable.Range(0, 6).Select(n => "4 5 5 " + n + " 8"), Faces(b));
	}

	[Fact]
	public void PrintBigNumberFormat()
	{
		// Invariant culture makes the decimal separator a point; for example 1536 / 1024 gives 1.5
		// KB.
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		Assert.Equal("1000 B", PrintBigNumber.Format(1000));
		Assert.Equal("1.5 KB", PrintBigNumber.Format(1536));
		Assert.Equal("2.0 M", PrintBigNumber.Format(2 * 1024 * 1024, false));
		Assert.Equal("1.0 GB", PrintBigNumber.Format(1 << 30));
	}
}
