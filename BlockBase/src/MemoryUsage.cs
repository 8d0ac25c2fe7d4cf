/*
 * Builds a multi-line text report of memory use for the current level: managed heap size, CPU-side
 * world, builder and chunk data, and graphics buffer sizes, followed by vertex and face counts.
 * Print sums these from the level, its chunks and the runtime builders, then appends the caller's
 * message. With no level loaded it returns only that message.
 */
using System;
using Melradex;
using BlockData;

namespace BlockBase
{
    public class MemoryUsage
    {
        static readonly char newLine = '\n';
        public static readonly String separator = "================\n";

        /// <summary>
        /// additionalDataGraphic is added into the graphics total, and additionalMessage is
        /// appended to the end of the report.
        /// </summary>
        public static string Print(Int32 additionalDataGraphic, String additionalMessage)
        {
            if (LevelData.Current == null)
                return additionalMessage;

            Int32 currentVertexCount = LevelData.Current.VertexCount;

            Int32 totalVertexBufferSizeAllocatedGraphic = GraphicsVariableDataSize;
            // Index buffer bytes are the index count times the first builder's index size, or 0
            // when no index buffer exists.
            Int32 totalIndexBufferSizeAllocatedGraphic = VertexBufferIndexed.IB == null ? 0 : VertexBufferIndexed.IB.IndexCount * Chunk.RuntimeBuilders[0].IndexItemSize;

            Int32 totalDataGraphic =
                totalVertexBufferSizeAllocatedGraphic
                + totalIndexBufferSizeAllocatedGraphic
                + additionalDataGraphic;

            Int32 totalCPUChunkVariable = 0;

            // Null chunk slots are skipped, so only created chunks count.
            foreach (Chunk c in LevelData.Current.Chunks)
                if (c != null)
                    totalCPUChunkVariable += c.SizeCPU;

            // compute PC side (CPU)
            Int32 wldSize = Column.SizeBytes;

            // Counts the first builder and the second one if present; RuntimeBuilders must hold at
            // least one entry.
            Int32 dataBuildersSize = Chunk.RuntimeBuilders[0].AllocatedSize()
                + (Chunk.RuntimeBuilders.Length <= 1 ? 0 : Chunk.RuntimeBuilders[1].AllocatedSize());

            Int32 total =
                wldSize
                + dataBuildersSize
                + totalCPUChunkVariable;

            Int32 GCmem = (Int32)Managed;

            String msg =
                "MANAGED " + PrintBigNumber.Format(GCmem) + newLine
                + "CPU " + PrintBigNumber.Format(total) + newLine
                + "GRAPHIC " + PrintBigNumber.Format(totalDataGraphic) + newLine
                + "MANAGED + GRAPHIC " + PrintBigNumber.Format(GCmem + totalDataGraphic) + newLine
                + separator
                + "VERTEX (C/S) " + PrintBigNumber.Format(currentVertexCount, false) + "/" + PrintBigNumber.Format(Chunk.RuntimeBuilders[0].VertexItemSize) + newLine
                + "FACE   (C/S) " + PrintBigNumber.Format(currentVertexCount / Chunk.RuntimeBuilders[0].VertexPerFace, false) + "/" + PrintBigNumber.Format(Chunk.RuntimeBuilders[0].FaceSize) + "" + newLine
                + separator
                + "VERTEX BUFFER (used/reserved)" + PrintBigNumber.Format(LevelData.Current.SizeVertexBuffer) + " / " + PrintBigNumber.Format(totalVertexBufferSizeAllocatedGraphic) + newLine
                + "INDEX BUFFER " + PrintBigNumber.Format(totalIndexBufferSizeAllocatedGraphic) + newLine
                + separator;

            // Lists every builder, unlike the CPU total above, which only counts the first two.
            for (Int32 i = 0; i < Chunk.RuntimeBuilders.Length; i++)
                msg += "DATA BUILDER [" + i + "] " + PrintBigNumber.Format(Chunk.RuntimeBuilders[i].AllocatedSize()) + newLine;

            msg +=
                separator
                + "WORLD DATA " + PrintBigNumber.Format(wldSize) + newLine
                + separator
                + "CHUNKS DATA " + PrintBigNumber.Format(totalCPUChunkVariable) + newLine
                + LevelData.Current.ChunkCount + " chunks" + newLine;

            return msg + additionalMessage;
        }

        public static  Int32 GraphicsVariableDataSize
        {
            get
            {
                return LevelData.Current.SizeVertexBufferReserved;
            }
        }

        public static Int64 Managed
        {
            get
            {
                // Passing false reads the heap size without forcing a collection first.
                return GC.GetTotalMemory(false);
            }
        }
    }
}
