using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace BlockData
{
	/// <summary>
	/// Block codes, the packed chunk vertex and the shading of faces. Blocks themselves are 4-bit
	/// codes in the columns of LevelData.
	/// </summary>
	public class Block
	{
		/// <summary>
		/// 4-bit block code: 0..14 are the materials (also the row in the voxel atlas), 15 is empty.
		/// </summary>
		public enum Type : byte
		{
			SandStone = 0, Grass, Maximinium, Metal1, Metal2, Metal3, Metal4, OreInPaint,
			Paint1, Paint2, Paint3, Paint4, Lava, Wood, MaximiniumDecoration = 14,
			Empty = 15, Air = Empty, None = Empty,
			// Colours named by their use
			Barrier = Metal1, Water = Wood, Yellow = Paint2, ExplodingParticle = Lava,
		}

		public static readonly Point3D ChunkSize = new Point3D(16, 16, 16);

		public static readonly int[] PowersOf2 = new int[31];

		static Block()
		{
			for (int i = 0; i < PowersOf2.Length; i++)
				PowersOf2[i] = 1 << i;
		}

		/// <summary>
		/// Pushes the block colours and the light of the six face normals (the faces have no other
		/// normals, so their lighting is computed once here) into the chunk effect.
		/// </summary>
		public static void PreCompute(Effect effect, DirectionalLight l0, DirectionalLight l1, DirectionalLight l2,
			Vector3 diffuseColor, Vector3 emissiveColor, Vector3[] blockColors)
		{
			var lightOfNormals = new Vector3[6];
			for (int n = 0; n < 6; n++)
				lightOfNormals[n] = emissiveColor + diffuseColor * (Light(l0, n) + Light(l1, n) + Light(l2, n));
			effect.Parameters["BlockColors"].SetValue(blockColors);
			effect.Parameters["LightOfNormals"].SetValue(lightOfNormals);
		}

		static Vector3 Light(DirectionalLight light, int normal)
		{
			return light.Enabled ? light.DiffuseColor * Math.Max(0, Vector3.Dot(VertexData.normalsV3[normal], -light.Direction)) : Vector3.Zero;
		}

		/// <summary>
		/// Shading levels 0 (dark) to 15 (lit): sunlight from the distance to the first block above,
		/// ambient occlusion from short rays along the face.
		/// </summary>
		public static class Shading
		{
			public const int AmbientInfluenceRadius = 4;
			public const int SunInfluenceRadius = 16;
			/// <summary>
			/// Shading used below the level's floor.
			/// </summary>
			public static byte Bottom = 4;

			/// <summary>
			/// Level by distance to the ceiling (SunInfluenceRadius: open sky) and by the sum of the
			/// three AO ray lengths of a corner (3 * AmbientInfluenceRadius: nothing near).
			/// </summary>
			static byte[,] levels;

			public static void PreCompute()
			{
				levels = new byte[SunInfluenceRadius + 1, 3 * AmbientInfluenceRadius + 1];
				for (int sun = 0; sun <= SunInfluenceRadius; sun++)
					for (int ao = 0; ao <= 3 * AmbientInfluenceRadius; ao++)
						levels[sun, ao] = (byte)Math.Round(15 * MathHelper.Lerp(0.45f, 1, (float)sun / SunInfluenceRadius)
							* MathHelper.Lerp(0.35f, 1, Math.Max(0, ao - 3) / (3f * AmbientInfluenceRadius - 3)));
			}

			/// <summary>
			/// Distance from a cell up to the first solid block, SunInfluenceRadius when none is that close.
			/// </summary>
			internal static void SunRay(ref Point3D cell, FaceInfo faceInfo)
			{
				for (faceInfo.tmpYsunRay = 1; faceInfo.tmpYsunRay < SunInfluenceRadius
					&& !LevelData.Current.IsSolid(cell.X, cell.Y + faceInfo.tmpYsunRay, cell.Z); faceInfo.tmpYsunRay++) ;
				faceInfo.tmpDistanceToCeiling = faceInfo.tmpYsunRay;
			}

			/// <summary>
			/// Sunlight only, for a free cell (debris of an explosion).
			/// </summary>
			public static void AddSunRayInfluence_QuickApproximation(ref Point3D block, out byte shading, FaceInfo faceInfo)
			{
				SunRay(ref block, faceInfo);
				shading = levels[faceInfo.tmpDistanceToCeiling, 3 * AmbientInfluenceRadius];
			}

			/// <summary>
			/// Shading of one face corner, after SunRay on the front cell (the empty cell the face
			/// looks into). The rays leave from the quarter of the front cell next to the corner, along
			/// the two sides of the face and their diagonal.
			/// </summary>
			internal static byte OfCorner(ref Point3D front, int normal, ref Point3D corner, FaceInfo faceInfo)
			{
				Vector3 t = (corner - front).ToVector3 * 2 - Vector3.One;
				int axis = normal >> 1;
				Vector3 side1 = new Vector3(axis == 1 ? 0 : t.X, axis == 1 ? t.Y : 0, 0);
				Vector3 side2 = new Vector3(0, axis == 2 ? t.Y : 0, axis == 2 ? 0 : t.Z);
				Vector3 diagonal = Vector3.Normalize(side1 + side2);
				faceInfo.tmpStartPosFloat = front.ToVector3 + new Vector3(0.5f) + (side1 + side2) * 0.25f;
				LevelData.ComputeAmbientOcclusionLength(faceInfo.tmpStartPosFloat, ref side1, out faceInfo.tmpAOdist0);
				LevelData.ComputeAmbientOcclusionLength(faceInfo.tmpStartPosFloat, ref side2, out faceInfo.tmpAOdist1);
				LevelData.ComputeAmbientOcclusionLength(faceInfo.tmpStartPosFloat, ref diagonal, out faceInfo.tmpAOdist2);
				return levels[faceInfo.tmpDistanceToCeiling, faceInfo.tmpAOdist0 + faceInfo.tmpAOdist1 + faceInfo.tmpAOdist2];
			}
		}

		/// <summary>
		/// One corner of a chunk face, 8 bytes on the GPU and 7 in level files. Word1 = X, Y, Z (low
		/// 8 bits of the world corner) and normal | corner &lt;&lt; 3; Word3 holds the integer type
		/// | shading &lt;&lt; 4 | random &lt;&lt; 8 | the high 2 bits of X, Y, Z at bits 12, 14, 16.
		/// </summary>
		public struct VertexBaking : IVertexType
		{
			public Byte4 Word1;
			public float Word3;

			public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
				new VertexElement(0, VertexElementFormat.Byte4, VertexElementUsage.Position, 0),
				new VertexElement(4, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 0));

			VertexDeclaration IVertexType.VertexDeclaration
			{
				get { return VertexDeclaration; }
			}

			public static int GetRandom(Random random)
			{
				return random.Next(16);
			}

			public void ReadFromByteStream(byte[] bytes, int offset)
			{
				Word1.PackedValue = (uint)(bytes[offset] | bytes[offset + 1] << 8 | bytes[offset + 2] << 16 | bytes[offset + 3] << 24);
				Word3 = bytes[offset + 4] | bytes[offset + 5] << 8 | bytes[offset + 6] << 16;
			}

			void Pack(ref Point3D p, int normal, int corner, int type, int shading, int random)
			{
				Word1.PackedValue = (uint)((p.X & 255) | (p.Y & 255) << 8 | (p.Z & 255) << 16 | (normal | corner << 3) << 24);
				Word3 = type | shading << 4 | random << 8 | (p.X >> 8 & 3) << 12 | (p.Y >> 8 & 3) << 14 | (p.Z >> 8 & 3) << 16;
			}

			public void UnpackPosition(ref Point3D p, FaceInfo faceInfo)
			{
				faceInfo.unpackInfo = (int)Word3;
				p.X = (int)(Word1.PackedValue & 255) | (faceInfo.unpackInfo >> 12 & 3) << 8;
				p.Y = (int)(Word1.PackedValue >> 8 & 255) | (faceInfo.unpackInfo >> 14 & 3) << 8;
				p.Z = (int)(Word1.PackedValue >> 16 & 255) | (faceInfo.unpackInfo >> 16 & 3) << 8;
			}

			public byte UnpackNormal(FaceInfo faceInfo)
			{
				return (byte)(Word1.PackedValue >> 24 & 7);
			}

			/// <summary>
			/// Bakes a corner of the face set up in faceInfo by VertexData.BakeVertex; corner 0 comes
			/// first and draws the face's random value and sun ray.
			/// </summary>
			public void Set(ref Point3D corner, FaceInfo faceInfo, int cornerIndex)
			{
				faceInfo.tmpVertexPosFinal = faceInfo.tmpVertexPos + corner;
				faceInfo.tmpNeighborWorld = faceInfo.tmpCurrent + VertexData.normalsP3[faceInfo.tmpFaceNormal];
				if (cornerIndex == 0)
				{
					faceInfo.tmpRandomField = GetRandom(BakedVertex.Random);
					Shading.SunRay(ref faceInfo.tmpNeighborWorld, faceInfo);
				}
				Pack(ref faceInfo.tmpVertexPosFinal, faceInfo.tmpFaceNormal, cornerIndex, faceInfo.tmpFaceColor,
					Shading.OfCorner(ref faceInfo.tmpNeighborWorld, faceInfo.tmpFaceNormal, ref faceInfo.tmpVertexPosFinal, faceInfo), faceInfo.tmpRandomField);
			}

			/// <summary>
			/// Copies a kept corner; near a recent explosion its shading is computed again. faceInfo.Block
			/// (from BakedVertex.UnbakeFaceInfo) is the front cell of a positive face, the block of a negative one.
			/// </summary>
			public void ReArrange(int cornerIndex, FaceInfo faceInfo, ref VertexBaking source)
			{
				this = source;
				if (!faceInfo.ReComputeShading)
					return;
				UnpackPosition(ref faceInfo.reArrangedVertexPos, faceInfo);
				faceInfo.PreviousNormalCode = UnpackNormal(faceInfo);
				faceInfo.PreviousType = (byte)(faceInfo.unpackInfo & 15);
				faceInfo.PreviousShading = (byte)(faceInfo.unpackInfo >> 4 & 15);
				faceInfo.PreviousRandom = faceInfo.unpackInfo >> 8 & 15;
				faceInfo.tmpNeighborWorld = faceInfo.PreviousNormalCode % 2 == 0 ? faceInfo.Block : faceInfo.Block + VertexData.normalsP3[faceInfo.PreviousNormalCode];
				if (cornerIndex == 0)
					Shading.SunRay(ref faceInfo.tmpNeighborWorld, faceInfo);
				faceInfo.NewShading = Shading.OfCorner(ref faceInfo.tmpNeighborWorld, faceInfo.PreviousNormalCode, ref faceInfo.reArrangedVertexPos, faceInfo);
				Pack(ref faceInfo.reArrangedVertexPos, faceInfo.PreviousNormalCode, cornerIndex, faceInfo.PreviousType, faceInfo.NewShading, faceInfo.PreviousRandom);
			}
		}

		public static class Vertex
		{
			/// <summary>
			/// Normal code of a unit direction: 0 = +Y, 1 = -Y, 2 = +X, 3 = -X, 4 = +Z, 5 = -Z.
			/// </summary>
			public static byte CodeFromNormal(Point3D unitDirection)
			{
				if (unitDirection.Y != 0)
					return (byte)(unitDirection.Y > 0 ? 0 : 1);
				if (unitDirection.X != 0)
					return (byte)(unitDirection.X > 0 ? 2 : 3);
				return (byte)(unitDirection.Z > 0 ? 4 : 5);
			}
		}

		/// <summary>
		/// A block change waiting for its chunk's rebuild.
		/// </summary>
		public struct BlockAndColor
		{
			public Point3D Position;
			public Type ColorCode;
			public bool IsVisible;

			public BlockAndColor(Point3D position, Type colorCode, byte shading, int random, bool isVisible)
			{
				Position = position;
				ColorCode = colorCode;
				IsVisible = isVisible;
			}
		}
	}
}
