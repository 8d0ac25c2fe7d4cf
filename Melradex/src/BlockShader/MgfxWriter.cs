using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework.Graphics;

namespace BlockShader
{
    /// <summary>
    /// Writes the MGFX bytes (version 10, OpenGL profile 0) that MonoGame 3.8's
    /// <c>new Effect(GraphicsDevice, byte[])</c> reads. Float parameters live in constant buffers, each one a
    /// GLSL <c>uniform vec4 name[size]</c> array with one register per scalar, vector, array element or matrix
    /// column; texture parameters are bound to GLSL samplers. Every count is an int32, every index of a
    /// shader record a byte, and the bytes end with the MGFX signature again.
    /// </summary>
    public class MgfxWriter
    {
        /// <summary>
        /// Ends every vertex shader, as MonoGame's own GLSL does: flips Y when a render target is bound and
        /// maps XNA's 0..w depth onto OpenGL's -w..w. Needs <c>uniform vec4 posFixup;</c>.
        /// </summary>
        public const string PosFixup = "gl_Position.y = gl_Position.y * posFixup.y; gl_Position.xy += posFixup.zw * gl_Position.ww; gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;";

        class Parameter
        {
            public string Name;
            public EffectParameterClass Class;
            public EffectParameterType Type;
            public int Rows, Columns, Elements;
            public float[] Init;
        }

        class Shader
        {
            public bool Vertex;
            public string Glsl;
            public int[] Buffers;
            public (string Name, VertexElementUsage Usage, int Index)[] Attributes = new (string, VertexElementUsage, int)[0];
            public (string Name, string Texture, int Slot, SamplerState State)[] Samplers = new (string, string, int, SamplerState)[0];
        }

        readonly List<Parameter> parameters = new List<Parameter>();
        readonly List<(string Name, int Size, List<(int Parameter, int Register)> Members)> buffers = new List<(string, int, List<(int, int)>)>();
        readonly List<Shader> shaders = new List<Shader>();
        readonly List<(string Name, int Vs, int Ps)> techniques = new List<(string, int, int)>();

        /// <summary>
        /// A float scalar (columns 1) or vector (2..4), an array of them when elements > 0. The initial value
        /// fills the whole parameter.
        /// </summary>
        public void Float(string name, int columns, int elements, float init)
        {
            parameters.Add(new Parameter { Name = name, Class = columns == 1 ? EffectParameterClass.Scalar : EffectParameterClass.Vector,
                Type = EffectParameterType.Single, Rows = 1, Columns = columns, Elements = elements, Init = new[] { init } });
        }

        /// <summary>A float4x4, identity at start.</summary>
        public void Matrix(string name)
        {
            parameters.Add(new Parameter { Name = name, Class = EffectParameterClass.Matrix, Type = EffectParameterType.Single, Rows = 4, Columns = 4,
                Init = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } });
        }

        public void Texture(string name)
        {
            parameters.Add(new Parameter { Name = name, Class = EffectParameterClass.Object, Type = EffectParameterType.Texture2D });
        }

        int IndexOf(string name)
        {
            return parameters.FindIndex(p => p.Name == name);
        }

        /// <summary>Adds a constant buffer holding the named float parameters in that order; returns its index.</summary>
        public int Buffer(string name, params string[] members)
        {
            var list = new List<(int, int)>();
            int register = 0;
            foreach (string member in members)
            {
                Parameter p = parameters[IndexOf(member)];
                list.Add((IndexOf(member), register));
                register += (p.Class == EffectParameterClass.Matrix ? 4 : 1) * System.Math.Max(1, p.Elements);
            }
            buffers.Add((name, register, list));
            return buffers.Count - 1;
        }

        /// <summary>
        /// GLSL declaration of a constant buffer plus one #define per member: <c>Name</c> for a scalar, vector or
        /// matrix (mat4 with XNA's row-vector convention: <c>v * Name</c>), <c>Name(i)</c> for an array element.
        /// </summary>
        public string Uniforms(int buffer)
        {
            var b = buffers[buffer];
            var s = new StringBuilder("uniform vec4 " + b.Name + "[" + b.Size + "];\n");
            foreach (var (index, register) in b.Members)
            {
                Parameter p = parameters[index];
                string r = b.Name + "[" + register, swizzle = p.Columns == 4 ? "" : ".xyzw".Substring(0, p.Columns + 1);
                if (p.Class == EffectParameterClass.Matrix)
                    s.Append("#define " + p.Name + " mat4(" + r + "], " + r + " + 1], " + r + " + 2], " + r + " + 3])\n");
                else if (p.Elements > 0)
                    s.Append("#define " + p.Name + "(i) " + r + " + int(i)]" + swizzle + "\n");
                else
                    s.Append("#define " + p.Name + " " + r + "]" + swizzle + "\n");
            }
            return s.ToString();
        }

        /// <summary>Adds a vertex shader reading the given constant buffers and vertex attributes; returns its index.</summary>
        public int VertexShader(string glsl, int[] buffers, params (string Name, VertexElementUsage Usage, int Index)[] attributes)
        {
            shaders.Add(new Shader { Vertex = true, Glsl = glsl, Buffers = buffers, Attributes = attributes });
            return shaders.Count - 1;
        }

        /// <summary>
        /// Adds a pixel shader; each sampler names its GLSL sampler2D, the texture parameter bound to it, the
        /// texture/sampler slot and an optional sampler state set when the pass is applied.
        /// </summary>
        public int PixelShader(string glsl, int[] buffers, params (string Name, string Texture, int Slot, SamplerState State)[] samplers)
        {
            shaders.Add(new Shader { Vertex = false, Glsl = glsl, Buffers = buffers, Samplers = samplers });
            return shaders.Count - 1;
        }

        /// <summary>A technique of one pass, without render states (the game sets its own).</summary>
        public void Technique(string name, int vertexShader, int pixelShader)
        {
            techniques.Add((name, vertexShader, pixelShader));
        }

        public byte[] ToArray()
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(buffers.Count);
            foreach (var b in buffers)
            {
                w.Write(b.Name);
                w.Write((short)(b.Size * 16));
                w.Write(b.Members.Count);
                foreach (var (index, register) in b.Members)
                {
                    w.Write(index);
                    w.Write((ushort)(register * 16));
                }
            }
            w.Write(shaders.Count);
            foreach (Shader s in shaders)
            {
                w.Write(s.Vertex);
                byte[] code = Encoding.ASCII.GetBytes(s.Glsl);
                w.Write(code.Length);
                w.Write(code);
                w.Write((byte)s.Samplers.Length);
                foreach (var sampler in s.Samplers)
                {
                    w.Write((byte)0); // SamplerType.Sampler2D
                    w.Write((byte)sampler.Slot);
                    w.Write((byte)sampler.Slot);
                    w.Write(sampler.State != null);
                    if (sampler.State != null)
                    {
                        SamplerState state = sampler.State;
                        w.Write((byte)state.AddressU);
                        w.Write((byte)state.AddressV);
                        w.Write((byte)state.AddressW);
                        w.Write(state.BorderColor.PackedValue);
                        w.Write((byte)state.Filter);
                        w.Write(state.MaxAnisotropy);
                        w.Write(state.MaxMipLevel);
                        w.Write(state.MipMapLevelOfDetailBias);
                    }
                    w.Write(sampler.Name);
                    w.Write((byte)IndexOf(sampler.Texture));
                }
                w.Write((byte)s.Buffers.Length);
                foreach (int b in s.Buffers)
                    w.Write((byte)b);
                w.Write((byte)s.Attributes.Length);
                foreach (var a in s.Attributes)
                {
                    w.Write(a.Name);
                    w.Write((byte)a.Usage);
                    w.Write((byte)a.Index);
                    w.Write((short)0); // location: MonoGame asks OpenGL for it by name
                }
            }
            w.Write(parameters.Count);
            foreach (Parameter p in parameters)
                WriteParameter(w, p, p.Name, p.Elements, 0);
            w.Write(techniques.Count);
            foreach (var t in techniques)
            {
                w.Write(t.Name);
                w.Write(0); // annotations
                w.Write(1); // passes
                w.Write("P0");
                w.Write(0);
                w.Write(t.Vs);
                w.Write(t.Ps);
                w.Write(false); // no blend, depth-stencil or rasterizer state
                w.Write(false);
                w.Write(false);
            }
            w.Write(0x5846474D); // "MGFX" again: MonoGame checks it to know the whole effect was read
            byte[] bodyBytes = body.ToArray();

            // The effect key is MonoGame's cache key per device: a hash of the content keeps effects apart.
            int key = unchecked((int)2166136261);
            foreach (byte x in bodyBytes)
                key = unchecked((key ^ x) * 16777619);
            var result = new MemoryStream();
            var r = new BinaryWriter(result);
            r.Write(Encoding.ASCII.GetBytes("MGFX"));
            r.Write((byte)10); // MGFX version of MonoGame 3.8.x
            r.Write((byte)0); // OpenGL profile
            r.Write(key);
            r.Write(bodyBytes);
            return result.ToArray();
        }

        static void WriteParameter(BinaryWriter w, Parameter p, string name, int elements, int element)
        {
            w.Write((byte)p.Class);
            w.Write((byte)p.Type);
            w.Write(name);
            w.Write(""); // semantic
            w.Write(0); // annotations
            w.Write((byte)p.Rows);
            w.Write((byte)p.Columns);
            w.Write(elements);
            for (int i = 0; i < elements; i++)
                WriteParameter(w, p, "", 0, i);
            w.Write(0); // struct members
            if (elements == 0 && p.Type == EffectParameterType.Single)
                for (int i = 0; i < p.Rows * p.Columns; i++)
                    w.Write(p.Init[(element * p.Rows * p.Columns + i) % p.Init.Length]);
        }
    }
}
