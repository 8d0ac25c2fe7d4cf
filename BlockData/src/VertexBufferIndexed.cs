/*
 * Wraps one GPU vertex buffer of quad vertices and shares one static index buffer that splits
 * every quad into two triangles, so chunks need no index data of their own. AllocateFor derives
 * the counts, replaces the vertex buffer with a larger one when the content outgrows it, and
 * builds the shared index buffer the first time any buffer is allocated. Draw binds only the
 * vertex buffer, so the shared index buffer must already be bound on the device.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlockData
{
    public class VertexBufferIndexed
    {
        public static bool ReadyForDisplay;

        public VertexBuffer VB;//currently just slits blocks in chunk terms
        public static IndexBuffer IB;

        private int vertexCount, vertexSize, primitiveCount, primitiveCountWireFrame;
        
        public int VertexCount { get { return vertexCount; } }
        public int VertexSize { get { return vertexSize; } }
        public int PrimitiveCount { get { return primitiveCount; } }
        public int PrimitiveCountWireFrame { get { return primitiveCountWireFrame; } }

        /// <summary>
        /// Set when the data has no primitives; no vertex buffer is created for it.
        /// </summary>
        public bool Empty;//VB is not allocated

        /// <summary>
        /// Retries Dispose up to ten times, ignoring exceptions, then drops the reference either
        /// way.
        /// </summary>
        public void DisposeGraphicResources()//just dispose of the VB. IB is allocated by runtime only once
        {
            if (VB != null)
            {
                int retry = 0; bool ok = false;
                while (!ok && retry++ < 10)
                    try
                    {
                        VB.Dispose();
                        ok = true;
                    }
                    catch (Exception) { }
                VB = null;
            }
        }//method

        /// <summary>
        /// section at 100% is referenced by exactly 1 VertexBuffer and 1 IndexBuffer
        /// </summary>
        public VertexBufferIndexed(VertexData vData, int vertexCount)
        {
            AllocateFor(vData, vertexCount);
        }//constructor

        /// <summary>
        /// True when the current content has more vertices than the existing buffer's capacity.
        /// </summary>
        bool NeedsResizing
        {
            get
            {
                return !Empty && VertexCount > VB.VertexCount;
            }
        }//property

        /// <summary>
        /// Example with 600 vertices, 3 vertices per primitive and 4 vertices per face: vertexSize
        /// = 600 * item size, 200 primitives and 300 wireframe primitives. If the old buffer is too
        /// small, the new one reserves 600 + 400 = 1000 vertices.
        /// </summary>
        public void AllocateFor(VertexData vData, int vertexCount)
        {
            this.vertexCount = vertexCount;
            vertexSize = vertexCount * vData.VertexItemSize;
            primitiveCount = vertexCount / vData.VertexPerPrimitive;
            primitiveCountWireFrame = primitiveCount * 3 / 2;

            Empty = primitiveCount == 0;

            int reserveCount = this.vertexCount;
            // Headroom is added only when an existing buffer is being outgrown; a first allocation
            // reserves exactly vertexCount.
            if (VB != null && NeedsResizing)
                reserveCount += vData.VertexPerFace*100;//extra to avoid frequent reallocations while level is changing size

            // Keeps the capacity within what 16-bit indices can address.
            if (vData.IndexElementSize == IndexElementSize.SixteenBits)
                reserveCount = Math.Min(reserveCount, VertexDataIndexed.MaxIndex16bitValue);

            if (VB != null && NeedsResizing)
            {
                VB.Dispose(); VB = null;
            }

            // GPU allocation happens only at runtime and only for non-empty data; an existing
            // buffer that is still large enough is reused.
            if (!Empty && VB == null && VertexData.IsRuntime)
            {
                bool ok = false; int retry = 0;
                while (!ok && retry++ < 10)
                    try
                    {
                        VB = new VertexBuffer(LevelData.Device, vData.VertexDeclaration,
                            reserveCount, BufferUsage.None);
                        ok = true;
                    }
                    catch (Exception) { }
                    finally { retry++; }

                if (VB == null)
                    throw new Exception("VB alloc failed after 10 tries, vertex reserve count " + reserveCount + " " + PrintBigNumber.Format(reserveCount));

                if (IB == null)
                    AllocateIndexBuffer(vData);
            }
        }//method

        /// <summary>
        /// Sizes the buffer from the 16-bit limit, or else from the maximum face count times
        /// indices per face, capped at 2^24 - 1. It then fills it with a fixed quad pattern: face i
        /// starts at vertex i * VertexPerFace and gets indices (s, s+1, s+2, s+2, s+3, s). With 4
        /// vertices per face, face 2 gives 8, 9, 10, 10, 11, 8. Six indices are written per face.
        /// </summary>
        public static void AllocateIndexBuffer(VertexData vData)
        {
            int count = vData.IndexElementSize == IndexElementSize.SixteenBits ?
                VertexDataIndexed.MaxIndex16bitCount : Math.Min(vData.MaxVertexCount / vData.VertexPerFace * vData.IndexPerFace, (1 << 24) - 1);
            IB = new IndexBuffer(LevelData.Device, vData.IndexElementSize,
                count, BufferUsage.WriteOnly);
            //fills the entire buffer
            if (vData.IndexElementSize == IndexElementSize.SixteenBits)//16bits = 2^16 - 1; 24bits = 2^24 - 1; 32bits = 2^32 - 1
            {
                UInt16[] indices = new UInt16[IB.IndexCount];
                int start = 0;
                for (int idx = 0; idx < IB.IndexCount / vData.IndexPerFace; idx++)
                {
                    int indices_at = idx * vData.IndexPerFace;
                    start = indices_at / vData.IndexPerFace * vData.VertexPerFace;
                    indices[indices_at + 0] = (UInt16)(start);
                    indices[indices_at + 1] = (UInt16)(start + 1);
                    indices[indices_at + 2] = (UInt16)(start + 2);
                    indices[indices_at + 3] = (UInt16)(start + 2);
                    indices[indices_at + 4] = (UInt16)(start + 3);
                    indices[indices_at + 5] = (UInt16)(start);
                }
                IB.SetData(indices);
            }
            else
            {
                UInt32[] indices = new UInt32[IB.IndexCount];
                int start = 0;
                for (int idx = 0; idx < IB.IndexCount / vData.IndexPerFace; idx++)
                {
                    int indices_at = idx * vData.IndexPerFace;
                    
                    start = indices_at / vData.IndexPerFace * vData.VertexPerFace;
                    indices[indices_at + 0] = (UInt32)(start);
                    indices[indices_at + 1] = (UInt32)(start + 1);
                    indices[indices_at + 2] = (UInt32)(start + 2);
                    indices[indices_at + 3] = (UInt32)(start + 2);
                    indices[indices_at + 4] = (UInt32)(start + 3);
                    indices[indices_at + 5] = (UInt32)(start);
                }
                IB.SetData(indices);
            }
            // Display may start only once this shared index buffer is filled.
            ReadyForDisplay = true;
        }//method

        public void Draw(bool debugBool)
        {
            if (VB == null) return;
            LevelData.Device.SetVertexBuffer(VB); 

            try
            {
                // Draws PrimitiveCount triangles from index 0 over VertexCount vertices, relying
                // on the shared index buffer's layout.
                LevelData.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, VertexCount, 0, PrimitiveCount);
            }
            catch (Exception)
            {
            }
        }//method
    }//class
}//namespace
