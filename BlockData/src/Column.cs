/*
 * Stores the block types of every vertical column in one shared byte buffer, two types per byte.
 * Each Column value holds only its start offset and its used byte count in that buffer. The buffer
 * is allocated at build time with a fixed stride, or read from content, after which FinalizeLoad
 * places each column.
 */
using Microsoft.Xna.Framework.Content;
using System;

namespace BlockData
{
	public struct Column
	{
		// Static items

		static byte[] dataAllColumns = null;
		static int dataLength = 0;

		public static int SizeBytesWithoutEmpty;

		public static byte[] DataForWriting
		{
			get
			{
				return dataAllColumns; // The size will be equal to the amount added
			}
		}

		public static int SizeBytes
		{
			get
			{
				return (dataAllColumns.Length);
			}
		}

		static int ComputeTotalLength
		{
			get { return ComputeDataLength * LevelData.Current.Size.X * LevelData.Current.Size.Z; }
		}

		public static void AllocateBuildTime()
		{
			dataLength = ComputeDataLength;
			dataAllColumns = new byte[ComputeTotalLength];
		}

		public static void Read(ContentReader input)
		{
			SizeBytesWithoutEmpty = input.ReadInt32();
			// A read buffer has no fixed per-column stride, so the stride is cleared to -1 and
			// column positions come only through FinalizeLoad.
			dataLength = -1;
			dataAllColumns = input.ReadBytes(SizeBytesWithoutEmpty);
			GC.Collect();
		}

		public static void ForgetReferenceToData()
		{
			dataAllColumns = null;
		}

		static int ComputeStartIndex(int x, int z)
		{
			// Columns are laid out x-major with dataLength bytes each: with Size.Z 4 and
			// dataLength 3, column (1,2) starts at 12 + 6 = 18.
			return x * LevelData.Current.Size.Z * dataLength + z * dataLength;
		}

		public static readonly int VertexPerByte = 2;


		// Object

		public ushort LengthWithoutEmpty;
		int startIndex;


		public static int ComputeDataLength
		{
			get
			{
				// Half the height, rounded up: a height of 7 needs 4 bytes.
				return LevelData.Current.Size.Y / 2 + LevelData.Current.Size.Y % 2;   // Big enough
			}
		}

		public int StartIndexBeforeSkipEmpty
		{
			get
			{
				return startIndex;
			}
		}

		#region Package data 2 per byte

		public void Set(int y, Block.Type type)
		{
			int localIndexY = y / 2; // int division: round to floor
			if (localIndexY >= LengthWithoutEmpty)
				return;

			if (y % 2 == 1) // odd
			{
				// Odd y goes in the high nibble and the even neighbour stays in the low one.
				// Setting y 5 to type 3 next to type 2 at y 4 stores 2 + 3*16 = 50. Type values
				// must fit in four bits.
				dataAllColumns[startIndex + localIndexY] = (byte)((byte)Get(y - 1) + ((byte)(type)) * 16);
			}
			else // even
			{
				dataAllColumns[startIndex + localIndexY] = (byte)((byte)(type) + (byte)Get(y + 1) * 16);
			}
		}


		/// <summary>
		/// Y is 0:Y-1
		/// </summary>
		/// <param name="y"></param>
		/// <returns></returns>
		public Block.Type Get(int y)
		{
			int localIndexY = y / 2; // int division: round to floor
			// Bytes past LengthWithoutEmpty are not stored, so reads there report Empty and Set
			// drops writes there.
			if (localIndexY >= LengthWithoutEmpty)// Empty
				return Block.Type.Empty;

			byte data = dataAllColumns[startIndex + localIndexY];

			// Big
			byte big = (byte)(data / 16);

			if (y % 2 != 1) // Not odd, ie even
				return (Block.Type)(data - (big * 16));
			else // odd
				return (Block.Type)(big);
		}

		public void FinalizeLoad(int start, ushort lengthWithoutEmpty)
		{
			startIndex = start;
			LengthWithoutEmpty = lengthWithoutEmpty;
		}

		#endregion
	}
}
