/*
 * Keeps baked vertices in a CPU-side array that is filled from a content stream in 12-byte
 * records. It rebuilds a face's block from the face's first three vertices and marks the face
 * visible only when that block and its neighbour along the face normal differ in solidity.
 */
using System;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace BlockData
{
	public class BakedVertex
	{

		public Block.VertexBaking[] VertexData;

		public static readonly VertexDeclaration VertexDeclaration = Block.VertexBaking.VertexDeclaration;
		public static readonly int PrimitivePerFace = 2;

		public static void RandomReset()
		{
			Random = new System.Random();
		}

		#region Variables needed to compute, but not stored
		public Point3D[] FacePointsTransformed = new Point3D[4];
		public static Random Random = new Random();


		#endregion

		public BakedVertex(int vertexToAllocateFor)
		{
			VertexData = new Block.VertexBaking[vertexToAllocateFor]; 
		}
		public void Read(ContentReader input, VertexData parent)
		{
			// A single read covers every vertex, CurrentVertexCount times 12 bytes, so 100
			// vertices take 1200 bytes decoded at offsets 0, 12, 24 and onward.
			var bytes = input.ReadBytes( parent.CurrentVertexCount * 4 * 3 );
			for (int i = 0; i < parent.CurrentVertexCount; ++i)
			{
				VertexData[i].ReadFromByteStream(bytes, i * 4 * 3);
			}
		}

		/// <summary>
		/// Restores the block and visibility of a face from its baked vertices
		/// </summary>
		/// <param name="faceInfo"></param>
		public void UnbakeFaceInfo(FaceInfo faceInfo)
		{
			VertexData[faceInfo.IndexOfFirstVertex].UnpackPosition(ref faceInfo.P0, faceInfo);
			VertexData[faceInfo.IndexOfFirstVertex + 1].UnpackPosition(ref faceInfo.P1, faceInfo);
			VertexData[faceInfo.IndexOfFirstVertex + 2].UnpackPosition(ref faceInfo.P2, faceInfo);
			// The block is the integer average of three corners: (3,5,7), (4,5,7) and (4,6,7) sum
			// to 11, 16, 21 and divide to (3,5,7).
			faceInfo.Block.X = (faceInfo.P0.X + faceInfo.P1.X + faceInfo.P2.X) / 3;
			faceInfo.Block.Y = (faceInfo.P0.Y + faceInfo.P1.Y + faceInfo.P2.Y) / 3;
			faceInfo.Block.Z = (faceInfo.P0.Z + faceInfo.P1.Z + faceInfo.P2.Z) / 3;
			byte normalCode = VertexData[faceInfo.IndexOfFirstVertex].UnpackNormal(faceInfo);
			// An even normal code is raised to the next odd one, so codes 4 and 5 both select
			// entry 5 of normalsP3.
			if (normalCode % 2 == 0)
				normalCode += 1;
			Point3D normal = BlockData.VertexData.normalsP3[normalCode];

			// the core : the face stays visible if the recovered block and its neighbour along the normal differ in solidity
			faceInfo.StillVisible = LevelData.Current.IsSolid(faceInfo.Block.X, faceInfo.Block.Y, faceInfo.Block.Z) != LevelData.Current.IsSolid(faceInfo.Block.X + normal.X, faceInfo.Block.Y + normal.Y, faceInfo.Block.Z + normal.Z); 
		}
	}
}
