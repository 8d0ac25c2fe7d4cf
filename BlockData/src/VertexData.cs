/*
 * Holds a chunk's vertices in a CPU array and moves them between the level file, the GPU and face
 * edits. The non-indexed variant uses six vertices per face and no indices. The indexed variant
 * uses four vertices and six indices per face, and it bakes new faces into the array. Vertices
 * arrive a row of chunks at a time or are copied back from a chunk's current buffer. They are
 * rearranged in place and then written to the chunk's updated buffer, sized to CurrentVertexCount.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace BlockData
{
	// The core of the 3 files: Non indexed baked vertex
	public class VertexDataNonIndexed : VertexData
	{
		public BakedVertex VertexData;

		protected VertexDataNonIndexed(int vertexPerFace, int indexPerFace, int indexItemSize, Chunk chunk, FaceInfo faceInfo, int? vertexToAllocateFor)
			: base(vertexPerFace, BakedVertex.VertexDeclaration, indexPerFace, indexItemSize, BakedVertex.PrimitivePerFace, chunk, faceInfo, vertexToAllocateFor)
		{
		}

		/// <summary>
		/// Six vertices per face and no indices, with no preallocation because the count passed on
		/// is null.
		/// </summary>
		public VertexDataNonIndexed(Chunk chunk, FaceInfo faceInfo) : base(6, BakedVertex.VertexDeclaration, 0, 0, BakedVertex.PrimitivePerFace, chunk, faceInfo, null)
		{
		}

		protected override void Allocate(int vertexToAllocateFor)
		{
			VertexData = new BakedVertex(vertexToAllocateFor);
		}

		public override int AllocatedSize()
		{
			return VertexData.VertexData.Length * VertexItemSize;
		}

		#region level file reading
		public override void ReadDisplayData_Row(int cy, int cx, ContentReader input)
		{
			List<int> vertexFirstStartRead = new List<int>(LevelData.Current.Size.Z);
			int totalRead = 0;
			int tempRead;
			for (int cz = 0; cz < LevelData.Current.SizeOfChunkArray.Z; cz++)
			{
				tempRead = LevelData.Current.Chunks[cx, cy, cz].FirstReadVertexCount;
				totalRead += tempRead;
				vertexFirstStartRead.Add(tempRead);
			}

			// The whole row along z comes in one read at 7 bytes per vertex, so chunks with 100
			// and 50 first-read vertices take 1050 bytes. The shared array must hold the row's
			// total.
			var readData = input.ReadBytes(totalRead * 7);// Alloc

			// Read
			int ind = 0;
			for (int cz = 0; cz < LevelData.Current.SizeOfChunkArray.Z; cz++)
			{
				for (int indV = 0; indV < vertexFirstStartRead[cz]; indV++)
				{
					VertexData.VertexData[ind].ReadFromByteStream(readData, ind * 7);
					ind++;
				}
			}

			// NOW STORE IN CHUNKS
			int i = 0;
			// Slices are handed out in the same z order they were decoded, so i tracks where each
			// chunk's vertices begin.
			for (int cz = 0; cz < LevelData.Current.SizeOfChunkArray.Z; cz++)
			{
				var chunk = LevelData.Current.Chunks[cx, cy, cz];// not null by doing the loop in layer lines
				CurrentVertexCount = chunk.FirstReadVertexCount;
				if (CurrentVertexCount > 0)
				{
					// Create a new vertex buffer accomodated to the current size of unconverted data
					chunk.VBIs_Updated.AllocateFor(this, CurrentVertexCount);
					// Copy
					chunk.VBIs_Updated.VB?.SetData<Block.VertexBaking>(VertexData.VertexData, i, CurrentVertexCount);
				}
				chunk.SwitchVBI();
				// Progress grows by the chunk's share of all initial vertices, so 500 of 10000
				// adds 0.05.
				LevelData.ProgressRatio += (float)chunk.FirstReadVertexCount / LevelData.Current.InitialVertexCount;
				i += CurrentVertexCount;
			}
		}

		#endregion

		public override Byte4 VertexDataWord1(int p)
		{
			return VertexData.VertexData[p].Word1;
		}
		public override float VertexDataWord3(int p)
		{
			return VertexData.VertexData[p].Word3;
		}

		#region Render functions

		public override void AddIndicesForOneFace(int indexOfLastVertexOfFace)
		{
			// No indices to compute in this simple case;
		}

		public override void SendDataToGPU(Chunk chunk)
		{
			chunk.VBIs_Updated.AllocateFor(this, CurrentVertexCount);
			if (chunk.VBIs_Updated.Empty)
				return;
			// Copy data back
			chunk.VBIs_Updated.VB.SetData<Block.VertexBaking>(VertexData.VertexData, 0, CurrentVertexCount);
		}


		public override void ReArrangeFace(FaceInfo faceInfo)
		{
			// SOME EXPLOSIVE ORNAMENT DID PASS HERE
			faceInfo.ReComputeShading = LevelData.RecentExplosions.CloseEnoughForRecomputeShading(faceInfo.Block);


			// A face whose first vertex already sits at CurrentVertexCount, and which needs no new
			// shading, is left untouched.
			faceInfo.IndexChanged = !(faceInfo.IndexOfFirstVertex == CurrentVertexCount); // Avoid outsiders slices memory duplication
			if (faceInfo.ReComputeShading || faceInfo.IndexChanged)
			{
				for (int c = 0; c < this.VertexPerFace; ++c)
				{
					// Each vertex is rebuilt in the compact slot from its old slot. A four-vertex
					// face at 40, with a count of 32, writes slots 32 to 35 from slots 40 to 43.
					VertexData.VertexData[CurrentVertexCount + c].ReArrange(c, faceInfo, ref VertexData.VertexData[faceInfo.IndexOfFirstVertex + c]);
				}
			}
		}

		/// <summary>
		/// This function will cache the values stored by the graphics card
		/// </summary>
		public override void GetDataFromGPU(Chunk chunk)
		{
			// Reads from the chunk's current buffer, not the updated one, and fills slots from 0
			// for its VertexCount vertices.
			chunk.VBIs.VB.GetData<Block.VertexBaking>(VertexData.VertexData, 0, chunk.VBIs.VertexCount);
		}

		public override void ResetVertexCount()
		{
			this.CurrentVertexCount = 0;
		}
		#endregion
	}

	// Adds indices. Indices will need to stay grouped.
	public class VertexDataIndexed : VertexDataNonIndexed
	{
		private bool is16bit;

		public static readonly int MaxIndex16bitCount = 24576 * 4;

		/// <summary>
		/// Never go above this value
		/// </summary>
		public static readonly int MaxIndex16bitValue = 65536;

		/// <summary>
		/// Preallocating constructor with no chunk or face info, four vertices and six indices per
		/// face, and 2-byte indices.
		/// </summary>
		public VertexDataIndexed(int vertexToAllocateFor) : base(4, 6, 2, null, null, vertexToAllocateFor)
		{
		}

		public VertexDataIndexed(Chunk chunk, FaceInfo faceInfo, IndexElementSize indexElementSize) :
			base(4, 6, IndexElementSize.SixteenBits == indexElementSize ? 2 : 4, chunk, faceInfo, null)
		{
		}


		public override int AllocatedSize()
		{
			return base.AllocatedSize();
		}

		protected override void Allocate(int vertexToAllocateFor)
		{
			base.Allocate(vertexToAllocateFor);

			is16bit = IndexItemSize == 2;
		}

		public override void Bake_And_AddFace(Chunk chunk, FaceInfo faceInfo)
		{
			// BakeVertex writes the face's position, order flag and corner-table index into the
			// FaceInfo scratch fields that the next lines read.
			BlockData.VertexData.BakeVertex(chunk, ref faceInfo.tmpCurrent, ref faceInfo.tmpFaceNormal, VertexData.VertexData, out faceInfo.tmpVertexPos, out faceInfo.tmpInvertOrder, out faceInfo.tmpFacePointsIndex);

			// Here, we have generated the 4 positions for the 4 different vertices of each face.
			Point3D[] tab = BlockData.VertexData.FacePoints[faceInfo.tmpFacePointsIndex];

			// Corners go in order 0,1,2,3, or 3,2,1,0 when tmpInvertOrder is set, which reverses
			// the quad's winding. CurrentVertexCount is left unchanged here.
			VertexData.VertexData[CurrentVertexCount].Set(ref tab[faceInfo.tmpInvertOrder ? 3 : 0], faceInfo, 0);
			VertexData.VertexData[CurrentVertexCount + 1].Set(ref tab[faceInfo.tmpInvertOrder ? 2 : 1], faceInfo, 1);
			VertexData.VertexData[CurrentVertexCount + 2].Set(ref tab[faceInfo.tmpInvertOrder ? 1 : 2], faceInfo, 2);
			VertexData.VertexData[CurrentVertexCount + 3].Set(ref tab[faceInfo.tmpInvertOrder ? 0 : 3], faceInfo, 3);
		}
	}
}
