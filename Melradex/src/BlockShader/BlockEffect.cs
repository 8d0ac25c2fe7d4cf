/*
 * Builds an MGFX effect binary at run time from GLSL source strings and a parameter table, then
 * exposes its parameters through BasicEffect-style properties. Build registers the matrices, then
 * the float parameters and three textures, and groups them into a vertex uniform buffer and a
 * pixel uniform buffer. It then compiles vertex and pixel shaders and pairs them into named
 * techniques. Every vertex shader is the same prelude (version, posFixup, the vertex buffer's
 * uniforms and the Common helpers) followed by its own main. The binary is built once and cached
 * in a static field, and each constructor call rebinds the static Instance and wraps the three
 * light parameter triples.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlockShader
{
    /// <summary>
    /// The game's one effect for chunks, tank shading, special blocks, particles, aiming rays, vehicles and GUI
    /// quads, with a BasicEffect-like surface. Its shaders are GLSL in an MGFX container built at start-up.
    /// </summary>
    public class BlockEffect : Effect
    {
        /// <summary>
        /// Reassigned by every constructor call, so it refers to the most recently created effect.
        /// </summary>
        public static BlockEffect Instance;

        /// <summary>
        /// Wrappers over the DirLightN parameters, created in the constructor, so setting a
        /// property writes straight into the effect's parameters.
        /// </summary>
        public DirectionalLight DirectionalLight0 { get; private set; }
        public DirectionalLight DirectionalLight1 { get; private set; }
        public DirectionalLight DirectionalLight2 { get; private set; }
        public bool VertexColorEnabled { get; set; }

        /// <summary>
        /// Each access looks the parameter up by name; the name must match an entry of Floats,
        /// because Build creates parameters only from that table and Matrices.
        /// </summary>
        public Vector3 EmissiveColor { get { return Parameters["EmissiveColor"].GetValueVector3(); } set { Parameters["EmissiveColor"].SetValue(value); } }
        public Vector3 DiffuseColor { get { return Parameters["DiffuseColor"].GetValueVector3(); } set { Parameters["DiffuseColor"].SetValue(value); } }
        public Vector3 AmbientLightColor { set { Parameters["AmbientLightColor"].SetValue(value); } }
        public Matrix View { set { Parameters["View"].SetValue(value); } }
        public Matrix Projection { set { Parameters["Projection"].SetValue(value); } }

        /// <summary>
        /// Cached effect binary: the base constructor argument calls Build only while this is null,
        /// so later BlockEffect instances reuse the same bytes.
        /// </summary>
        static byte[] bytes;

        public BlockEffect(GraphicsDevice device)
            : base(device, bytes ?? (bytes = Build()))
        {
            Instance = this;
            DirectionalLight0 = Light(0);
            DirectionalLight1 = Light(1);
            DirectionalLight2 = Light(2);
        }

        DirectionalLight Light(int i)
        {
            // For i = 2 this binds DirLight2Direction, DirLight2DiffuseColor and
            // DirLight2SpecularColor, the names Build registered from Floats.
            string name = "DirLight" + i;
            return new DirectionalLight(Parameters[name + "Direction"], Parameters[name + "DiffuseColor"], Parameters[name + "SpecularColor"], null);
        }

        /// <summary>XNA's default key, fill and back lights and ambient colour, as BasicEffect sets them.</summary>
        public void EnableDefaultLighting()
        {
            DirectionalLight[] lights = { DirectionalLight0, DirectionalLight1, DirectionalLight2 };
            // Three vectors per light in the order direction, diffuse, specular; the loop reads
            // values[i * 3 + k].
            Vector3[] values =
            {
                new Vector3(-0.5265408f, -0.5735765f, -0.6275069f), new Vector3(1, 0.9607844f, 0.8078432f), new Vector3(1, 0.9607844f, 0.8078432f),
                new Vector3(0.7198464f, 0.3420201f, 0.4531539f), new Vector3(0.9647059f, 0.7607844f, 0.4078432f), Vector3.Zero,
                new Vector3(0.4545195f, -0.7660444f, 0.4545195f), new Vector3(0.3231373f, 0.3607844f, 0.3937255f), new Vector3(0.3231373f, 0.3607844f, 0.3937255f),
            };
            for (int i = 0; i < 3; i++)
            {
                lights[i].Enabled = true;
                // For i = 1 the loop reads values[3], values[4] and values[5], so the second light
                // gets a zero specular colour.
                lights[i].Direction = values[i * 3];
                lights[i].DiffuseColor = values[i * 3 + 1];
                lights[i].SpecularColor = values[i * 3 + 2];
            }
            AmbientLightColor = new Vector3(0.05333332f, 0.09882354f, 0.1819608f);
        }

        /// <summary>Float parameters: name, columns, array length (0: none), initial value.</summary>
        static readonly (string Name, int Columns, int Elements, float Init)[] Floats =
        {
            ("EmissiveColor", 3, 0, 0), ("DiffuseColor", 3, 0, 1), ("AmbientLightColor", 3, 0, 0),
            ("DirLight0Direction", 3, 0, 0), ("DirLight0DiffuseColor", 3, 0, 0), ("DirLight0SpecularColor", 3, 0, 0),
            ("DirLight1Direction", 3, 0, 0), ("DirLight1DiffuseColor", 3, 0, 0), ("DirLight1SpecularColor", 3, 0, 0),
            ("DirLight2Direction", 3, 0, 0), ("DirLight2DiffuseColor", 3, 0, 0), ("DirLight2SpecularColor", 3, 0, 0),
            ("BlockColors", 3, 16, 1), ("LightOfNormals", 3, 6, 1), ("TankShadingRadius", 1, 0, 3), ("ShadingRatios", 1, 16, 1), ("VoxelUV", 2, 4, 0),
            ("VoxelUVoffsetXindexedOnNormal", 1, 6, 0), ("VoxelShadingOfNormals", 1, 6, 1), ("VoxelTextureFactors", 1, 15, 1),
            ("CameraPosition", 3, 0, 0), ("ExplosionEnabled", 1, 0, -1), ("ExplosionData", 4, 0, 0), ("ExplosionData2", 3, 0, 0),
            ("TankPositions", 4, 8, 0), ("TankShadingCount", 1, 0, 0), ("TimeUnpaused", 1, 0, 0),
            ("ColorsSpecialBlocks", 3, 16, 1), ("ScalesSpecialBlocks", 3, 16, 0), ("GravitysSpecialBlocks", 1, 16, 0), ("LifeTimesSpecialBlocks", 1, 16, 1),
            ("GlobalPlayerScale", 1, 0, 0.05f), ("Alpha", 1, 0, 1), ("AimingRayColor", 3, 0, 1), ("MaxPlayers", 1, 0, 8),
            ("RobotColorsCockpit", 3, 8, 1), ("RobotColorsEars", 3, 8, 1), ("RobotColorsArms", 3, 8, 1), ("RobotColorsFeet", 3, 8, 1),
            ("NamesHeight", 1, 0, 0), ("ChopperRotorMainCenter", 3, 0, 0), ("ChopperRotorTailCenter", 3, 0, 0), ("ChopperCannonStartPos", 3, 0, 0),
            ("ChopperMainRotorPaleCount", 1, 0, 2), ("ChopperMainRotorSpeed", 1, 0, 96), ("ChopperAlpha", 1, 0, 1), ("TankWheelInitialOffset", 3, 0, 0),
            ("IndexCursorGUI", 1, 0, 0), ("HealfOffsetUVxGUI", 1, 0, 0),
        };

        /// <summary>
        /// Build registers these before the floats and puts them first in the vertex uniform
        /// buffer's name list.
        /// </summary>
        static readonly string[] Matrices = { "View", "Projection", "World", "ChopperRotorTransform", "GUITransform" };

        /// <summary>
        /// Lit adds emissive and ambient to the diffuse colour times three Lambert terms, each
        /// clamped at zero so back-facing lights add nothing. Bits reads a packed field as floor(v
        /// / below) mod count; for example Bits(aWord3, 16.0, 16.0) gives bits 4 to 7. Clip
        /// multiplies a row vector by View, then Projection, in that order.
        /// </summary>
        const string Common = @"
vec3 Lit(vec3 n)
{
    return EmissiveColor + AmbientLightColor + DiffuseColor * (max(dot(n, -DirLight0Direction), 0.0) * DirLight0DiffuseColor
        + max(dot(n, -DirLight1Direction), 0.0) * DirLight1DiffuseColor + max(dot(n, -DirLight2Direction), 0.0) * DirLight2DiffuseColor);
}
float Bits(float v, float below, float count)
{
    return mod(floor(v / below), count);
}
vec4 Clip(vec3 p)
{
    return vec4(p, 1.0) * View * Projection;
}
varying vec4 vColor;
";

        // Block.VertexBaking: Word1 = (x, y, z low bytes, normal | corner << 3), Word3 = type | shading << 4 |
        // random << 8 | high bits of x << 12, y << 14, z << 16. Both chunk passes place vertices alike. The colour
        // is the atlas cell (row = type; column side | top | bottom) times the material's texture factor; the light
        // of each face normal (+Y, -Y, +X, -X, +Z, -Z) comes precomputed in LightOfNormals (Block.PreCompute).
        const string ChunkPosition = @"
invariant gl_Position;
attribute vec4 aWord1;
attribute float aWord3;
varying vec2 vUV;
varying vec3 vPos;
void main()
{
    vPos = aWord1.xyz + 256.0 * vec3(Bits(aWord3, 4096.0, 4.0), Bits(aWord3, 16384.0, 4.0), Bits(aWord3, 65536.0, 4.0));
    gl_Position = Clip(vPos);
";

        /// <summary>
        /// The low three bits of aWord1.w are the normal code and the rest picks a VoxelUV corner;
        /// for w = 19, n = 3 (-X) and the corner is 2. The type moves v by type / 16, and min(type,
        /// 14) keeps the index inside the 15 VoxelTextureFactors entries.
        /// </summary>
        const string Chunk = ChunkPosition + @"
    float n = mod(aWord1.w, 8.0), type = Bits(aWord3, 1.0, 16.0);
    vUV = VoxelUV(floor(aWord1.w / 8.0)) + vec2(VoxelUVoffsetXindexedOnNormal(n), type / 16.0);
    vColor = vec4(VoxelTextureFactors(min(type, 14.0)) * ShadingRatios(Bits(aWord3, 16.0, 16.0)) * VoxelShadingOfNormals(n) * LightOfNormals(n), 1.0);
    " + MgfxWriter.PosFixup + @"
}";

        /// <summary>
        /// Places vertices exactly like the Chunk pass but gives them no colour or UV;
        /// TankShadingPixel computes the only output, a darkening alpha.
        /// </summary>
        const string TankWorldShading = ChunkPosition + @"
    vColor = vec4(0.0);
    vUV = vec2(0.0);
    " + MgfxWriter.PosFixup + @"
}";

        // Models/Block cube + SpecialBlocks.Vertex instance: type in Info bits 0-3, position from the start
        // position, velocity and gravity over the lifetime; hidden outside its lifetime.
        const string SpecialBlock = @"
attribute vec4 aPosition;
attribute vec3 aNormal;
attribute vec3 aStart;
attribute vec3 aVelo;
attribute float aInfo;
attribute float aStartTime;
attribute float aRandom;
void main()
{
    float type = Bits(aInfo, 1.0, 16.0), t = TimeUnpaused - aStartTime, life = LifeTimesSpecialBlocks(type);
    float time = type == 6.0 ? t * aRandom : t;
    vec3 center = aStart + aVelo * time - vec3(0.0, GravitysSpecialBlocks(type) * (time / life) * (time / life), 0.0);
    vec3 scale = abs(ScalesSpecialBlocks(type));
    vec3 axis = aVelo;
    if (type == 10.0)
    {
        center = (aStart + aVelo) / 2.0;
        axis = aVelo - aStart;
        scale.z = length(axis);
    }
    if (dot(scale, scale) == 0.0)
        scale = vec3(GlobalPlayerScale * 2.0 * (1.0 - t / life));
    if (type == 1.0 && Bits(aInfo, 4096.0, 16.0) > 0.0)
        scale *= 0.4;
    vec3 offset = scale * aPosition.xyz;
    if (type == 3.0 || type == 10.0)
    {
        vec3 z = normalize(axis);
        vec3 x = abs(z.y) > 0.99 ? vec3(1.0, 0.0, 0.0) : normalize(cross(vec3(0.0, 1.0, 0.0), z));
        offset = offset.x * x + offset.y * cross(z, x) + offset.z * z;
    }
    vec3 color = ColorsSpecialBlocks(type);
    if (type == 1.0)
        color = BlockColors(Bits(aInfo, 256.0, 16.0)) * ShadingRatios(min(Bits(aInfo, 65536.0, 256.0), 15.0));
    if (type == 4.0 || type == 7.0)
        color = BlockColors(Bits(aInfo, 16.0, 16.0));
    if (type == 8.0)
        color = vec3(1.0);
    vColor = vec4(color * Lit(aNormal), 1.0);
    gl_Position = t < 0.0 || t > life ? vec4(0.0, 0.0, 2.0, 1.0) : Clip(center + offset);
    " + MgfxWriter.PosFixup + @"
}";

        /// <summary>
        /// Unlike the chunk shaders, the position goes through World before Clip; the colour is a
        /// uniform with the Alpha parameter as alpha.
        /// </summary>
        const string AimingRay = @"
attribute vec4 aPosition;
void main()
{
    vColor = vec4(AimingRayColor, Alpha);
    gl_Position = Clip((vec4(aPosition.xyz, 1.0) * World).xyz);
    " + MgfxWriter.PosFixup + @"
}";

        // Tank.VertexModel (part mesh, scaled) + Tank.VertexVehicle instance (position, base rotation rows,
        // flags with player index + .5 in w, gun rotation rows relative to the base, death info).
        const string Vehicle = @"
attribute vec4 aPosition;
attribute vec3 aNormal;
attribute float aShading;
attribute float aPart;
attribute vec3 iPosition;
attribute vec3 iRot0;
attribute vec3 iRot1;
attribute vec3 iRot2;
attribute vec4 iFlags;
attribute vec3 iGun0;
attribute vec3 iGun1;
attribute vec3 iGun2;
attribute vec4 iDeath;
void main()
{
    vec3 p = aPosition.xyz, n = aNormal * vec3(-1.0, 1.0, -1.0), color = vec3(1.0);
    float player = floor(iFlags.w), alpha = 1.0;
    if (aPart == 1.0)
    {
        float angle = TimeUnpaused * ChopperMainRotorSpeed, c = cos(angle), s = sin(angle);
        vec3 q = p - ChopperRotorMainCenter;
        p = (vec4(ChopperRotorMainCenter + vec3(c * q.x + s * q.z, q.y, c * q.z - s * q.x), 1.0) * ChopperRotorTransform).xyz;
        color = vec3(1.0) - aNormal;
        n = vec3(0.0, 1.0, 0.0);
        alpha = ChopperAlpha;
    }
    if (aPart == 8.0)
    {
        vec3 q = p - ChopperCannonStartPos;
        p = ChopperCannonStartPos + q.x * iGun0 + q.y * iGun1 + q.z * iGun2;
        n = n.x * iGun0 + n.y * iGun1 + n.z * iGun2;
    }
    if (aPart == 2.0)
        color = RobotColorsCockpit(player);
    if (aPart == 3.0)
        color = RobotColorsEars(player);
    if (aPart == 4.0)
        color = RobotColorsArms(player);
    if (aPart == 5.0)
        color = RobotColorsFeet(player);
    color *= aShading * Lit(normalize(n.x * iRot0 + n.y * iRot1 + n.z * iRot2 + vec3(0.0, 1e-6, 0.0)));
    vColor = vec4(iDeath.w >= 0.0 ? color * 0.3 : color, alpha);
    gl_Position = Clip(iPosition + p.x * iRot0 + p.y * iRot1 + p.z * iRot2);
    " + MgfxWriter.PosFixup + @"
}";

        /// <summary>
        /// Skips View and Projection entirely: GUITransform alone maps the quad into clip space.
        /// </summary>
        const string GuiVertex = @"
attribute vec4 aPosition;
attribute vec4 aColor;
attribute vec2 aUV;
varying vec2 vUV;
void main()
{
    vColor = aColor;
    vUV = aUV;
    gl_Position = vec4(aPosition.xyz, 1.0) * GUITransform;
    " + MgfxWriter.PosFixup + @"
}";

        /// <summary>
        /// Shared by the Chunk and GUImenus techniques; each binds Sampler to a different texture
        /// (VoxelAtlas or GUITexture).
        /// </summary>
        const string TexturedPixel = @"
uniform sampler2D Sampler;
varying vec4 vColor;
varying vec2 vUV;
void main()
{
    gl_FragColor = texture2D(Sampler, vUV) * vColor;
}";

        /// <summary>
        /// Only the first TankShadingCount of the 8 TankPositions entries count, and only for
        /// fragments below the tank. The darkness falls off linearly with horizontal distance:
        /// tank.w = 1, radius 3 and distance 1.5 give 0.5, then alpha 0.5 * 0.6 = 0.3. Overlapping
        /// tanks take the maximum, not the sum.
        /// </summary>
        const string TankShadingPixel = @"
varying vec3 vPos;
void main()
{
    float a = 0.0;
    for (int i = 0; i < 8; i++)
    {
        vec4 tank = TankPositions(i);
        if (float(i) < TankShadingCount && vPos.y < tank.y)
            a = max(a, tank.w * clamp(1.0 - distance(vPos.xz, tank.xz) / TankShadingRadius, 0.0, 1.0));
    }
    gl_FragColor = vec4(0.0, 0.0, 0.0, a * 0.6);
}";

        static byte[] Build()
        {
            var fx = new MgfxWriter();
            // Starts with the matrix names so the vertex uniform buffer holds every matrix and
            // then every float parameter.
            var names = new System.Collections.Generic.List<string>(Matrices);
            foreach (string m in Matrices)
                fx.Matrix(m);
            foreach (var f in Floats)
            {
                fx.Float(f.Name, f.Columns, f.Elements, f.Init);
                names.Add(f.Name);
            }
            fx.Texture("VoxelAtlas");
            fx.Texture("TankFlag");
            fx.Texture("GUITexture");
            int vsBuffer = fx.Buffer("vs_uniforms_vec4", names.ToArray());
            // The pixel buffer holds only the three parameters that TankShadingPixel reads; the
            // vertex buffer also contains them.
            int psBuffer = fx.Buffer("ps_uniforms_vec4", "TankPositions", "TankShadingCount", "TankShadingRadius");
            // posFixup is declared here because every main ends with MgfxWriter.PosFixup. Common
            // follows the uniforms because its functions read them.
            string vs = "#version 120\nuniform vec4 posFixup;\n" + fx.Uniforms(vsBuffer) + Common;
            int[] vsBuffers = { vsBuffer }, none = { };
            // Writes the interpolated colour unchanged; SpecialBlock, ParticleBlock, AimingRay and
            // Vehicle share it.
            int colorPs = fx.PixelShader("#version 120\nvarying vec4 vColor;\nvoid main()\n{\n    gl_FragColor = vColor;\n}", none);
            // Each attribute is a name plus a vertex element usage and usage index, which must
            // match the vertex declaration drawn with the technique.
            var word1 = ("aWord1", VertexElementUsage.Position, 0);
            var word3 = ("aWord3", VertexElementUsage.TextureCoordinate, 0);
            var position = ("aPosition", VertexElementUsage.Position, 0);
            var normal = ("aNormal", VertexElementUsage.Normal, 0);

            // Samples the voxel atlas with point clamping, so neighbouring atlas cells do not
            // blend into a block face.
            fx.Technique("Chunk", fx.VertexShader(vs + Chunk, vsBuffers, word1, word3),
                fx.PixelShader("#version 120\n" + TexturedPixel, none, ("Sampler", "VoxelAtlas", 1, SamplerState.PointClamp)));
            fx.Technique("TankWorldShading", fx.VertexShader(vs + TankWorldShading, vsBuffers, word1, word3),
                fx.PixelShader("#version 120\n" + fx.Uniforms(psBuffer) + TankShadingPixel, new[] { psBuffer }));
            // Compiled once and used by both SpecialBlock and ParticleBlock, so the two techniques
            // draw identically.
            int special = fx.VertexShader(vs + SpecialBlock, vsBuffers, position, normal, ("aStart", VertexElementUsage.Position, 1),
                ("aVelo", VertexElementUsage.Position, 2), ("aInfo", VertexElementUsage.BlendWeight, 0),
                ("aStartTime", VertexElementUsage.BlendWeight, 1), ("aRandom", VertexElementUsage.BlendWeight, 2));
            fx.Technique("SpecialBlock", special, colorPs);
            fx.Technique("ParticleBlock", special, colorPs);
            fx.Technique("AimingRay", fx.VertexShader(vs + AimingRay, vsBuffers, position), colorPs);
            // Instance attributes use Position 1 to 4 and BlendWeight 1 to 5. This keeps them
            // apart from the model's Position 0 and Normal 0, 1 and 3 elements in the combined
            // vertex layout.
            fx.Technique("Vehicle", fx.VertexShader(vs + Vehicle, vsBuffers, position, normal, ("aShading", VertexElementUsage.Normal, 1),
                ("aPart", VertexElementUsage.Normal, 3), ("iPosition", VertexElementUsage.Position, 1), ("iRot0", VertexElementUsage.Position, 2),
                ("iRot1", VertexElementUsage.Position, 3), ("iRot2", VertexElementUsage.Position, 4), ("iFlags", VertexElementUsage.BlendWeight, 1),
                ("iGun0", VertexElementUsage.BlendWeight, 2), ("iGun1", VertexElementUsage.BlendWeight, 3), ("iGun2", VertexElementUsage.BlendWeight, 4),
                ("iDeath", VertexElementUsage.BlendWeight, 5)), colorPs);
            fx.Technique("GUImenus", fx.VertexShader(vs + GuiVertex, vsBuffers, position, ("aColor", VertexElementUsage.Color, 0),
                ("aUV", VertexElementUsage.TextureCoordinate, 0)), fx.PixelShader("#version 120\n" + TexturedPixel, none, ("Sampler", "GUITexture", 0, null)));
            // The serialized container is what the constructor passes to Effect and caches in
            // bytes.
            return fx.ToArray();
        }
    }
}
