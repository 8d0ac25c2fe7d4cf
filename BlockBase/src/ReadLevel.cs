/*
 * Reads a level from LevelData.Current.input in one pass. Because it is a single stream, the order
 * must match the file: chunk objects, column data, a 6-byte record per column, then vertex data
 * row by row. LoadContent must fill PowersOf2 before ReadCB runs; otherwise DecodeUIntFromBytes
 * multiplies by zeros and every decoded value is 0.
 */
using System;
using System.IO.IsolatedStorage;
using Melradex;
using Melradex.Data;
using BlockData;
namespace BlockBase
{
	public class ReadLevel
	{
        /// <summary>
        /// 25 entries reach 2^24, which DecodeUIntFromBytes needs for the top byte of a 4-byte
        /// value.
        /// </summary>
        static int[] PowersOf2 = new int[25];
        public static float AllocateBlocksProgression;

		public static void LoadContent()
		{
			for (int i = 0; i < PowersOf2.Length; i++)
                PowersOf2[i] = (int) Math.Pow(2, i);
		}
		/// <summary>
		/// Decodes big-endian: the first byte is the most significant. For example, the two bytes 1
		/// and 2 give 1 * 256 + 2 = 258.
		/// </summary>
		static int DecodeUIntFromBytes(byte[] columnInfo, int columnInfoIndex, int numberOfBytes)
        {
            int result = 0, byteOffset = 0;
            for (int i = numberOfBytes - 1; i >= 0; i--)
                result += columnInfo[columnInfoIndex + byteOffset++] * PowersOf2[i * 8];

            return result;
        }
		public static void ReadCB()
		{
			LevelData.LoadString = "ALLOCATE CHUNKS";
            
			for (int chunkCountY = 0; chunkCountY < LevelData.Current.SizeOfChunkArray.Y; chunkCountY++)
                    for (int chunkCountX = 0; chunkCountX < LevelData.Current.SizeOfChunkArray.X; chunkCountX++)
                        for (int chunkCountZ = 0; chunkCountZ < LevelData.Current.SizeOfChunkArray.Z; chunkCountZ++) 
							LevelData.Current.Chunks[chunkCountX, chunkCountY, chunkCountZ] = new Chunk(LevelData.Current.input);
				

            LevelData.LoadString = "READ BLOCKS";
			LevelData.ProgressRatio = 0;
            Column.Read(LevelData.Current.input);
            
            // Each column takes 6 bytes, read with X as the outer loop and Z as the inner one: a
            // 4-byte basement followed by a 2-byte first size.
            byte[] columnInfo = LevelData.Current.input.ReadBytes(LevelData.Current.Size.X * LevelData.Current.Size.Z * 6);

                   int runningCount = 0;
                    for (int i = 0; i < LevelData.Current.Size.X; i++)
                        for (int j = 0; j < LevelData.Current.Size.Z; j++)
                        {
                            int basement = DecodeUIntFromBytes(columnInfo, runningCount, 4);
                            ushort firstSize = (ushort)DecodeUIntFromBytes(columnInfo, runningCount + 4, 2);

                            LevelData.Current.Data[i, j].FinalizeLoad(basement, firstSize);

                            runningCount += 6;
                        }

            // Marks the world data ready only after every column is finalized, before the
            // read-level callback and the vertex pass.
            LevelData.Current.worldDataReady = true;

			LevelData.StartReadLevelCB();
			
			LevelData.LoadString = "READ VERTEX";
			LevelData.ProgressRatio = 0;
			
			
            // Per row of chunks, all chunks along Z are allocated before that row's display data
            // is read from the stream.
            for (int chunkY = 0; chunkY < LevelData.Current.SizeOfChunkArray.Y; chunkY++)
                    for (int chunkX = 0; chunkX < LevelData.Current.SizeOfChunkArray.X; chunkX++)
                    {
                        for (int chunkZ = 0; chunkZ < LevelData.Current.SizeOfChunkArray.Z; chunkZ++) 
							LevelData.Current.Chunks[chunkX, chunkY, chunkZ].Allocate_FirstRead();

						((VertexData)Chunk.RuntimeBuilders[0]).ReadDisplayData_Row(chunkY, chunkX, LevelData.Current.input);
                    }
            
			if (Updates.IsIntro)
			{
				// Records the intro start time for the intro camera, using 0 when no game time
				// exists yet.
				Updates.IntroStartTime = MelradexGame.gameTime == null ? 0 : MelradexGame.gameTime.TotalGameTime.TotalSeconds;
				Updates.UpdateIntroCamera (false);
			}
        }
	}
}
