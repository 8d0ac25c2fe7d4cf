/*
 * Writes two box-built model assets in the binary XNB layout that XNA's ModelReader reads: Write
 * adds eight rotor markers to the static Chopper list, then calls Model once per asset. Model
 * turns each box into six quads in one shared vertex stream and index list. It records each mesh's
 * slice of them as a part, then serializes the bone, the meshes, and the two shared buffers
 * through Program.Xnb. Bounds supplies each mesh's enclosing box for its bounding sphere and Tag.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ContentGen
{
    /// <summary>
    /// Models/Block and Models/chopper1 as Model XNBs made of boxes: one bone, every mesh one part over one
    /// shared Position+Normal vertex buffer and one 16-bit index buffer, each mesh's Tag a
    /// MelradexDataTypes.BoundingBoxes (min, max of its boxes).
    /// </summary>
    public static class Models
    {
        /// <summary>
        /// The chopper in model units (20 per game unit; X right, Y up, Z backward: the nose points to -Z).
        /// Each entry: mesh name, then boxes as min x,y,z, max x,y,z.
        /// </summary>
        static readonly List<(string Name, float[] Boxes)> Chopper = new List<(string, float[])>
        {
            ("BASE_BOX", new float[] { -30, -25, -80, 30, 30, 80 }),
            ("CHASSIS_MIRROR", new float[] { -15, -15, -35, 15, 14, 15 }),
            ("COCKPIT", new float[] { -13, -12, -62, 13, 8, -35 }),
            ("BLACK_MIRROR", new float[] { -16, 0, -33, -15, 10, -15 }),
            ("BLACK_MIRROR_2", new float[] { 15, 0, -33, 16, 10, -15 }),
            ("INSIDE", new float[] { -11, -11, -60, 11, -10, -36 }),
            ("CHAIR", new float[] { -5, -10, -44, 5, 0, -38 }),
            ("CONSOLES_GRAY", new float[] { -11, -10, -60, 11, -2, -55 }),
            ("CONSOLES_BLACK", new float[] { -11, -2, -60, 11, 0, -55 }),
            ("CHASSIS_TAIL", new float[] { -4, 0, 15, 4, 8, 72 }),
            ("OUTBOARD_MOTORS", new float[] { -22, -10, -25, -15, 0, 10, 15, -10, -25, 22, 0, 10 }),
            ("GRAYLIGHT", new float[] { -3, -16, -40, 3, -15, -34 }),
            ("TURBINE", new float[] { -8, 14, -20, 8, 22, 12 }),
            ("ROTOR_BASE", new float[] { -3, 22, 12, 3, 28, 18 }),
            ("TAIL_THING", new float[] { -1, 8, 62, 1, 26, 76 }),
            ("TAIL_THING_2", new float[] { -14, 3, 58, 14, 5, 66 }),
            ("ROTOR_BASE_TAIL", new float[] { 4, 6, 68, 7, 10, 72 }),
            ("WHITE", new float[] { -18, -25, -50, -15, -22, 25, 15, -25, -50, 18, -22, 25 }),
            ("WHITE_MIRROR", new float[] { -17, -22, -35, -15, -15, -31, 15, -22, -35, 17, -15, -31,
                -17, -22, 5, -15, -15, 9, 15, -22, 5, 17, -15, 9 }),
            ("GUNMOUNT", new float[] { -4, -20, -52, 4, -15, -44 }),
            ("GUN", new float[] { -1.5f, -19, -80, 1.5f, -16, -48 }),
            ("GUN2", new float[] { -2.5f, -20, -56, 2.5f, -15, -50 }),
            // One rotor blade from the hub (ROTOR_BASE centre, z = 15) along +Z; the game copies it around.
            ("Z_ROTORPALE_TRANSP", new float[] { -3, 28, 15, 3, 29, 90 }),
            ("Z_COLL_SPHERE", new float[] { -30, -30, -40, 30, 30, 20 }),
            ("Z_CENTER_POS", Marker(0, 0, -10)),
            ("Z_CAM_POS3", Marker(0, 50, 130)),
            ("Z_CAM_POS_SAFE", Marker(0, 30, 20)),
            ("Z_ROTOR_TAIL_POS", Marker(9, 10, 70)),
            ("Z_AVATAR_POS", Marker(0, -4, -41)),
            ("Z_COLLISION_TOP", Marker(0, 30, 15)),
            ("Z_COLLISION_TAIL1", Marker(0, 4, 45)),
            ("Z_COLLISION_TAIL2", Marker(0, 25, 75)),
            ("Z_COLLISION_BOTTOM1", Marker(-16.5f, -25, -50)),
            ("Z_COLLISION_BOTTOM2", Marker(16.5f, -25, -50)),
            ("Z_COLLISION_BOTTOM3", Marker(-16.5f, -25, -12)),
            ("Z_COLLISION_BOTTOM4", Marker(16.5f, -25, -12)),
            ("Z_COLLISION_BOTTOM5", Marker(-16.5f, -25, 25)),
            ("Z_COLLISION_BOTTOM6", Marker(16.5f, -25, 25)),
            ("Z_COLLISION_BOTTOM7", Marker(0, -13, -60)),
            ("Z_COLLISION_BOTTOM8", Marker(0, -1, 70)),
        };

        /// <summary>
        /// A 2 x 2 x 2 box centred on the point, so a marker mesh's bounds centre (and
        /// bounding-sphere centre) is exactly (x, y, z).
        /// </summary>
        static float[] Marker(float x, float y, float z)
        {
            return new float[] { x - 1, y - 1, z - 1, x + 1, y + 1, z + 1 };
        }//method

        public static void Write()
        {
            // Z_COLLISION_ROTOR1..8 sit on the main rotor's circle (radius 75 round the hub).
            for (int k = 0; k < 8; k++)
                Chopper.Add(("Z_COLLISION_ROTOR" + (k + 1), Marker(75 * (float)Math.Sin(k * Math.PI / 4), 28.5f, 15 + 75 * (float)Math.Cos(k * Math.PI / 4))));
            // Runs after the loop so the chopper's meshes include the rotor markers; k = 0 lands
            // at (0, 28.5, 90) and k = 2 at (75, 28.5, 15).
            Model("Models/chopper1", Chopper);
            Model("Models/Block", new List<(string, float[])> { ("Block", new[] { -0.5f, -0.5f, -0.5f, 0.5f, 0.5f, 0.5f }) });
        }//method

        /// <summary>
        /// Each box yields 24 vertices (3 axes x 2 sides x 4 corners) and 36 indices; a mesh's part
        /// later points at its own run of both.
        /// </summary>
        static void Model(string asset, List<(string Name, float[] Boxes)> meshes)
        {
            var vertices = new MemoryStream();
            var vw = new BinaryWriter(vertices);
            var indices = new List<ushort>();
            var parts = new List<int[]>();
            int vertexCount = 0;
            foreach (var mesh in meshes)
            {
                int firstVertex = vertexCount, firstIndex = indices.Count;
                // Boxes are read six floats at a time, so one mesh may hold several
                // (OUTBOARD_MOTORS two, WHITE_MIRROR four).
                for (int b = 0; b < mesh.Boxes.Length; b += 6)
                    for (int axis = 0; axis < 3; axis++)
                        for (int side = 0; side < 2; side++)
                        {
                            // Four corners of one face; triangles wound clockwise seen from outside.
                            int u = (axis + 1) % 3, v = (axis + 2) % 3;
                            int[,] uv = { { 0, 0 }, { 1, 0 }, { 1, 1 }, { 0, 1 } };
                            for (int c = 0; c < 4; c++)
                            {
                                var p = new float[3];
                                // side 0 takes the box's min on this axis, side 1 its max; e.g.
                                // axis 0, side 1 of BASE_BOX gives x = 30.
                                p[axis] = mesh.Boxes[b + axis + side * 3];
                                // uv picks min (0) or max (1) on the two other axes, walking the
                                // face's corners in a loop.
                                p[u] = mesh.Boxes[b + u + uv[c, 0] * 3];
                                p[v] = mesh.Boxes[b + v + uv[c, 1] * 3];
                                var n = new float[3];
                                // Outward normal: -1 on the min face, +1 on the max face.
                                n[axis] = side * 2 - 1;
                                foreach (float f in p) vw.Write(f);
                                foreach (float f in n) vw.Write(f);
                            }
                            // Indices are relative to the mesh's first vertex; the part's first
                            // value (firstVertex) supplies the offset.
                            int q = vertexCount - firstVertex;
                            // With u, v following axis cyclically the corner order turns counter-clockwise
                            // round +axis, so the +side face takes the reverse order.
                            int[] order = side == 1 ? new[] { 0, 2, 1, 0, 3, 2 } : new[] { 0, 1, 2, 0, 2, 3 };
                            foreach (int o in order)
                                indices.Add((ushort)(q + o));
                            vertexCount += 4;
                        }
                // Part layout: vertex offset, vertex count, start index, triangle count (every 3
                // indices make one triangle).
                parts.Add(new[] { firstVertex, vertexCount - firstVertex, firstIndex, (indices.Count - firstIndex) / 3 });
            }
            // Type ids written below are 1-based positions in this list (0 means null): 1 Model, 2
            // String, 3 BoundingBoxes, 4 VertexBuffer, 6 IndexBuffer.
            string[] readers = { "Microsoft.Xna.Framework.Content.ModelReader", "Microsoft.Xna.Framework.Content.StringReader",
                "MelradexDataTypes.BoundingBoxesReader, Melradex", "Microsoft.Xna.Framework.Content.VertexBufferReader",
                "Microsoft.Xna.Framework.Content.VertexDeclarationReader", "Microsoft.Xna.Framework.Content.IndexBufferReader" };
            Program.Xnb(asset, readers, 2, w =>
            {
                w.Write7BitEncodedInt(1);
                // One bone (name null, identity), no parent, no children.
                w.Write(1u);
                w.Write7BitEncodedInt(0);
                // i % 5 == 0 hits 0, 5, 10 and 15, the diagonal of the 4 x 4 identity.
                for (int i = 0; i < 16; i++)
                    w.Write(i % 5 == 0 ? 1f : 0f);
                w.Write((byte)0);
                w.Write(0u);
                w.Write(meshes.Count);
                for (int m = 0; m < meshes.Count; m++)
                {
                    // One box enclosing all of this mesh's boxes.
                    float[] box = Bounds(meshes[m].Boxes);
                    w.Write7BitEncodedInt(2);
                    w.Write(meshes[m].Name);
                    // Parent bone reference, 1-based, so 1 is the only bone.
                    w.Write((byte)1);
                    for (int i = 0; i < 3; i++)
                        w.Write((box[i] + box[i + 3]) / 2);
                    // Radius is half the box's diagonal; for BASE_BOX that is sqrt(60² + 55² +
                    // 160²) / 2, about 89.8, round centre (0, 2.5, 0).
                    w.Write((float)Math.Sqrt(Math.Pow(box[3] - box[0], 2) + Math.Pow(box[4] - box[1], 2) + Math.Pow(box[5] - box[2], 2)) / 2);
                    // Tag: a BoundingBoxes object made of the six floats of the bounds.
                    w.Write7BitEncodedInt(3);
                    foreach (float f in box) w.Write(f);
                    // Exactly one part per mesh, written from that mesh's parts entry.
                    w.Write(1);
                    foreach (int p in parts[m]) w.Write(p);
                    // Part Tag null, then shared-resource references, 1-based: vertex buffer 1,
                    // index buffer 2, and 0 for no effect.
                    w.Write7BitEncodedInt(0);
                    w.Write7BitEncodedInt(1);
                    w.Write7BitEncodedInt(2);
                    w.Write7BitEncodedInt(0);
                }
                // Root bone reference (bone 0), then a null model Tag.
                w.Write((byte)1);
                w.Write7BitEncodedInt(0);
                // Shared resource 1: the vertex buffer (declaration Position, Normal: stride 24).
                w.Write7BitEncodedInt(4);
                w.Write(24);
                w.Write(2);
                // Two elements as offset, format, usage, usage index: Position at 0 and Normal at
                // 12, matching the six floats per vertex written above.
                foreach (int e in new[] { 0, 2, 0, 0, 12, 2, 3, 0 }) w.Write(e);
                w.Write((uint)vertexCount);
                // Pushes everything written through vw into vertices before its bytes are copied
                // out.
                vw.Flush();
                w.Write(vertices.ToArray());
                // Shared resource 2: the 16-bit index buffer.
                w.Write7BitEncodedInt(6);
                // true marks 16-bit indices; the following length is in bytes, two per index.
                w.Write(true);
                w.Write(indices.Count * 2);
                foreach (ushort i in indices) w.Write(i);
            });
        }//method

        /// <summary>
        /// Starts from the first box and folds in the rest: the first three slots keep minima, the
        /// last three maxima; OUTBOARD_MOTORS gives -22, -10, -25, 22, 0, 10.
        /// </summary>
        static float[] Bounds(float[] boxes)
        {
            var r = (float[])boxes.Clone();
            for (int b = 6; b < boxes.Length; b++)
                r[b % 6] = b % 6 < 3 ? Math.Min(r[b % 6], boxes[b]) : Math.Max(r[b % 6], boxes[b]);
            return r[..6];
        }//method
    }//class
}//namespace
