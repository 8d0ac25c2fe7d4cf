using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace BlockData
{
	/// <summary>
	/// Meshing core: turns the blocks of a chunk into faces of baked vertices. A chunk owns the faces
	/// lying on its cells' low sides (the face between cells p - 1 and p belongs to the chunk of p);
	/// no face lies on the level's floor (y = 0), which is never seen from below.
	/// </summary>
	public abstract class VertexData
	{
		/// <summary>
		/// GPU buffers are only made at run time; build tools and tests mesh on the CPU only.
		/// </summary>
		public static bool IsRuntime;

		/// <summary>
		/// By normal code: +Y, -Y, +X, -X, +Z, -Z.
		/// </summary>
		public static readonly Point3D[] normalsP3 = { new Point3D(0, 1, 0), new Point3D(0, -1, 0), new Point3D(1, 0, 0), new Point3D(-1, 0, 0), new Point3D(0, 0, 1), new Point3D(0, 0, -1) };
		public static readonly Vector3[] normalsV3 = { Vector3.Up, Vector3.Down, Vector3.Right, Vector3.Left, Vector3.Backward, Vector3.Forward };

		/// <summary>
		/// Corners of the face planes on the low side of a block, by axis (Y, X, Z), counter-clockwise
		/// seen from the positive side; corners 0 and 1 are the top of a side face.
		/// </summary>
		public static readonly Point3D[][] FacePoints = {
			new[] { new Point3D(1, 0, 0), new Point3D(0, 0, 0), new Point3D(0, 0, 1), new Point3D(1, 0, 1) },
			new[] { new Point3D(0, 1, 0), new Point3D(0, 1, 1), new Point3D(0, 0, 1), new Point3D(0, 0, 0) },
			new[] { new Point3D(1, 1, 0), new Point3D(0, 1, 0), new Point3D(0, 0, 0), new Point3D(1, 0, 0) },
		};

		public int CurrentVertexCount;
		public readonly int VertexPerFace, IndexPerFace, IndexItemSize, VertexItemSize, VertexPerPrimitive, FaceSize, MaxVertexCount;
		public readonly IndexElementSize IndexElementSize;
		public readonly VertexDeclaration VertexDeclaration;

		/// <summary>
		/// Allocates for vertexToAllocateFor vertices (a chunk's maximum when null), then compiles
		/// the chunk if one is given.
		/// </summary>
		protected VertexData(int vertexPerFace, VertexDeclaration vertexDeclaration, int indexPerFace, int indexItemSize, int primitivePerFace, Chunk chunk, FaceInfo faceInfo, int? vertexToAllocateFor)
		{
			VertexPerFace = vertexPerFace;
			VertexDeclaration = vertexDeclaration;
			IndexPerFace = indexPerFace;
			IndexItemSize = indexItemSize;
			IndexElementSize = indexItemSize == 4 ? IndexElementSize.ThirtyTwoBits : IndexElementSize.SixteenBits;
			VertexPerPrimitive = vertexPerFace / primitivePerFace;
			VertexItemSize = vertexDeclaration.VertexStride;
			FaceSize = vertexPerFace * VertexItemSize + indexPerFace * indexItemSize;
			// Every cell of a chunk can own at most one face per axis
			MaxVertexCount = Block.ChunkSize.X * Block.ChunkSize.Y * Block.ChunkSize.Z * 3 * vertexPerFace;
			Allocate(vertexToAllocateFor ?? MaxVertexCount);
			if (chunk != null)
				Compile(chunk, false, faceInfo);
		}

		protected abstract void Allocate(int vertexToAllocateFor);
		public abstract int AllocatedSize();
		public abstract void ReadDisplayData_Row(int cy, int cx, ContentReader input);
		public abstract Byte4 VertexDataWord1(int p);
		public abstract float VertexDataWord3(int p);
		public abstract void AddIndicesForOneFace(int indexOfLastVertexOfFace);
		public abstract void SendDataToGPU(Chunk chunk);
		public abstract void ReArrangeFace(FaceInfo faceInfo);
		public abstract void GetDataFromGPU(Chunk chunk);
		public abstract void ResetVertexCount();

		/// <summary>
		/// Level reading puts a whole row of chunks into one builder.
		/// </summary>
		internal void AllocateAtLeast(int vertexCount)
		{
			if (AllocatedSize() < vertexCount * VertexItemSize)
				Allocate(vertexCount);
		}

		/// <summary>
		/// Where the corners of a face go: the plane shape of its axis, moved one block up the axis
		/// for a positive normal, and in reverse order (turned round) for a negative one.
		/// </summary>
		public static void BakeVertex(Chunk chunk, ref Point3D current, ref byte faceNormal, Block.VertexBaking[] data, out Point3D vertexPos, out bool invertOrder, out int facePointsIndex)
		{
			facePointsIndex = faceNormal >> 1;
			invertOrder = (faceNormal & 1) == 1;
			vertexPos = invertOrder ? current : current + normalsP3[faceNormal];
		}

		/// <summary>
		/// Non indexed faces: two triangles, corners 0 1 2 and 2 3 0.
		/// </summary>
		public virtual void Bake_And_AddFace(Chunk chunk, FaceInfo faceInfo)
		{
			Block.VertexBaking[] data = ((VertexDataNonIndexed)this).VertexData.VertexData;
			BakeVertex(chunk, ref faceInfo.tmpCurrent, ref faceInfo.tmpFaceNormal, data, out faceInfo.tmpVertexPos, out faceInfo.tmpInvertOrder, out faceInfo.tmpFacePointsIndex);
			Point3D[] tab = FacePoints[faceInfo.tmpFacePointsIndex];
			for (int c = 0; c < 4; c++)
				data[CurrentVertexCount + (c == 3 ? 4 : c)].Set(ref tab[faceInfo.tmpInvertOrder ? 3 - c : c], faceInfo, c);
			data[CurrentVertexCount + 3] = data[CurrentVertexCount + 2];
			data[CurrentVertexCount + 5] = data[CurrentVertexCount];
		}

		public void EndAddFace()
		{
			CurrentVertexCount += VertexPerFace;
			AddIndicesForOneFace(CurrentVertexCount - 1);
		}

		/// <summary>
		/// Full rebuild of a chunk into the CPU data: the faces on the low X, Y and Z sides of each cell.
		/// </summary>
		public void Compile(Chunk chunk, bool runtimeOnlyCountVertex, FaceInfo faceInfo)
		{
			ResetVertexCount();
			Point3D p;
			for (int x = 0; x < Block.ChunkSize.X; x++)
				for (int y = 0; y < Block.ChunkSize.Y; y++)
					for (int z = 0; z < Block.ChunkSize.Z; z++)
					{
						p = new Point3D(chunk.PositionInt.X + x, chunk.PositionInt.Y + y, chunk.PositionInt.Z + z);
						Block.Type type = LevelData.Current.Get(p);
						AddFaceIfVisible(chunk, ref p, type, 3, faceInfo, false);
						AddFaceIfVisible(chunk, ref p, type, 1, faceInfo, false);
						AddFaceIfVisible(chunk, ref p, type, 5, faceInfo, false);
					}
		}

		/// <summary>
		/// Adds the faces between a cell that just changed (type: its type now, 15 when emptied) and
		/// its neighbours in the given directions, unless already there. The callers pick directions
		/// whose faces belong to this chunk.
		/// </summary>
		public void CheckBlock_InTheseDirections(Chunk chunk, ref Point3D posInChunk, ref Point3D posWorld, ref byte type, ListOfNormalCodes dirs, ref bool runtimeOnlyCountVertex, FaceInfo faceInfo)
		{
			foreach (byte d in dirs.Data)
				if (d != 6)
					AddFaceIfVisible(chunk, ref posWorld, (Block.Type)type, d, faceInfo, true);
		}

		/// <summary>
		/// Bakes the face between cell a and its neighbour in direction d if exactly one is solid,
		/// as a face of the solid one.
		/// </summary>
		void AddFaceIfVisible(Chunk chunk, ref Point3D a, Block.Type typeA, byte d, FaceInfo faceInfo, bool skipIfPresent)
		{
			faceInfo.tmpNeighborWorld = a + normalsP3[d];
			bool solidA = typeA != Block.Type.Empty;
			if (a.Y < 0 || faceInfo.tmpNeighborWorld.Y < 0 || solidA == LevelData.Current.IsSolid(faceInfo.tmpNeighborWorld))
				return;
			if (solidA)
			{
				faceInfo.tmpCurrent = a;
				faceInfo.tmpFaceNormal = d;
				faceInfo.tmpFaceColor = (byte)typeA;
			}
			else
			{
				faceInfo.tmpCurrent = faceInfo.tmpNeighborWorld;
				faceInfo.tmpFaceNormal = (byte)(d ^ 1);
				faceInfo.tmpFaceColor = (byte)LevelData.Current.Get(faceInfo.tmpCurrent);
			}
			Bake_And_AddFace(chunk, faceInfo);
			// The same face has the same first corner: same Word1 and same high position bits
			if (skipIfPresent)
				for (int f = 0; f < CurrentVertexCount; f += VertexPerFace)
					if (VertexDataWord1(f) == VertexDataWord1(CurrentVertexCount) && ((int)VertexDataWord3(f) >> 12) == ((int)VertexDataWord3(CurrentVertexCount) >> 12))
						return;
			EndAddFace();
		}
	}
}
