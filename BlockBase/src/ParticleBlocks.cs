/*
 * Keeps a fixed-capacity pool of particle cube instances in a CPU array, mirrors it into a dynamic
 * GPU instance buffer, and draws them all with one instanced call on the shared cube model.
 * Add_Parallel appends while there is room. Update_Parallel drops entries whose type lifetime has
 * elapsed and uploads again only when the contents changed. Draw renders DrawnVertexCount, the
 * count last uploaded, which can lag behind vertexCount.
 */
using System;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using BlockData;

namespace BlockBase
{
    public class ParticleBlocks
    {
        private static DynamicVertexBuffer VertexBuffer;
        private static int DrawnVertexCount;
        private static int MaxCount;
        private static SpecialBlocks.Vertex[] VertexDataArray;
        private static int vertexCount;
        private static VertexBufferBinding[] VertexBufferBindings;
        private static bool CanAdd { get { return vertexCount < MaxCount; } }
        private static EffectTechnique Technique;

        public static void LoadContent()
        {
            // Capacity is taken from the buffer's 20000 elements, and the CPU array matches it, so
            // an upload never exceeds the buffer.
            VertexBuffer = new DynamicVertexBuffer(LevelData.Device, SpecialBlocks.Vertex.VertexDeclaration, 20000, BufferUsage.WriteOnly);
            MaxCount = VertexBuffer.VertexCount;
            VertexDataArray = new SpecialBlocks.Vertex[MaxCount];
            vertexCount = 0;
            VertexBufferBindings = Drawing3D_V2.CreateVertexBufferBinding(SpecialBlocks.BlockModel.VertexBuffer, VertexBuffer);
            Technique = Draws.Effect.Techniques["ParticleBlock"];

            VertexBufferBindings[1].VertexBuffer.SetData(VertexDataArray, 0, 1);
            LevelData.Device.SetVertexBuffers(VertexBufferBindings);
            LevelData.Device.SetVertexBuffers(null);
            Draws.Effect.Parameters["GlobalPlayerScale"].SetValue(0.05f);
        }

        public static void Reset_Serial()
        {
            vertexCount = 0;
            DrawnVertexCount = 0;
        }

        public static void Update_Parallel()
        {
            int index = 0;
            // Stable in-place compaction: with entries 0..4 where 1 and 3 expired, entries 0, 2
            // and 4 move to slots 0, 1 and 2, and index ends at 3.
            for (int i = 0; i < vertexCount; i++)
            {
                SpecialBlocks.Vertex.Type type = (SpecialBlocks.Vertex.Type)VertexDataArray[i].UnpackType;
                bool remove = Updates.Time.TimeSince(VertexDataArray[i].StartTime) > SpecialBlocks.Vertex.LifeTimes[(int)type];
                if (!remove)
                {
                    if (index != i) VertexDataArray[index] = VertexDataArray[i];
                    index++;
                }
            }
            // Dirty when something was added since the last upload or something was just removed.
            dirtyVB |= vertexCount != index;
            if (dirtyVB) vertexCount = index;

            if (dirtyVB)
            {
                if (vertexCount > 0)
                {
                    try
                    {
                        // Discard replaces the whole contents. If SetData throws, dirtyVB stays
                        // true, so the upload is retried next update while Draw keeps the previous
                        // count.
                        VertexBuffer.SetData(VertexDataArray, 0, vertexCount, SetDataOptions.Discard);
                        DrawnVertexCount = vertexCount;
                        dirtyVB = false;
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    // With nothing left there is no upload; zeroing the drawn count stops Draw,
                    // and dirtyVB stays set.
                    DrawnVertexCount = 0;
                }
            }
        }

        public static bool LoadLowEnoughForExplodingBlocks
        {
            get
            {
                // New exploding blocks are allowed below 4000 particles, or below 2000 when
                // on-screen chunk vertices exceed Draws.VertexLimitSoonReached.
                return vertexCount < (Chunk.onScreenVertex > Draws.VertexLimitSoonReached ? 2000 : 4000);
            }
        }

        public static void Add_Parallel(SpecialBlocks.Vertex vertex)
        {
            // When the pool is full, the vertex is dropped silently.
            if (CanAdd)
            {
                VertexDataArray[vertexCount++] = vertex;
                dirtyVB = true;
            }
        }

        public static void Draw(Effect Effect)
        {
            int vertices = DrawnVertexCount;
            if (vertices == 0) return;

            // 12 triangles... == 36 vertices
            LevelData.Device.RasterizerState = RasterizerState.CullCounterClockwise;
            Effect.CurrentTechnique = Technique;
            Effect.CurrentTechnique.Passes[0].Apply();
            LevelData.Device.Indices = SpecialBlocks.BlockModel.IndexBuffer;
            LevelData.Device.SetVertexBuffers(VertexBufferBindings);
            // The instance count is DrawnVertexCount, so particles added since the last
            // Update_Parallel are not drawn yet.
            LevelData.Device.DrawInstancedPrimitives(PrimitiveType.TriangleList, 0, 0, 36, 0, 12, vertices);
        }

        private static bool dirtyVB = false;
    }
}
