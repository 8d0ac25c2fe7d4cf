using Microsoft.Xna.Framework.Graphics;

namespace BlockShader
{
    /// <summary>
    /// MGFX bytes of the two SpriteBatch effects shipped as content (Effects/Sky, Effects/NVIDIA/FXAA). They
    /// bring their own vertex shader over SpriteBatch's vertices (pixel position, colour, texture coordinate).
    /// </summary>
    public static class Effects
    {
        const string SpriteVertex = @"
attribute vec4 aPosition;
attribute vec4 aColor;
attribute vec2 aUV;
varying vec4 vColor;
varying vec2 vUV;
void main()
{
    gl_Position = vec4(aPosition.x / SCREEN_WIDTH * 2.0 - 1.0, 1.0 - aPosition.y / SCREEN_HEIGHT * 2.0, 0.0, 1.0);
    vColor = aColor;
    vUV = aUV;
    " + MgfxWriter.PosFixup + @"
}";

        static MgfxWriter SpriteEffect(params string[] moreParameters)
        {
            var fx = new MgfxWriter();
            fx.Float("SCREEN_WIDTH", 1, 0, 1);
            fx.Float("SCREEN_HEIGHT", 1, 0, 1);
            foreach (string name in moreParameters)
                fx.Float(name, 1, 0, 1);
            int buffer = fx.Buffer("vs_uniforms_vec4", "SCREEN_WIDTH", "SCREEN_HEIGHT");
            fx.VertexShader("#version 120\nuniform vec4 posFixup;\n" + fx.Uniforms(buffer) + SpriteVertex, new[] { buffer },
                ("aPosition", VertexElementUsage.Position, 0), ("aColor", VertexElementUsage.Color, 0), ("aUV", VertexElementUsage.TextureCoordinate, 0));
            return fx;
        }

        /// <summary>Effects/Sky: a vertical sky gradient over the drawn rectangle.</summary>
        public static byte[] SkyBytes()
        {
            MgfxWriter fx = SpriteEffect();
            fx.Technique("Sky", 0, fx.PixelShader(@"#version 120
varying vec4 vColor;
varying vec2 vUV;
void main()
{
    gl_FragColor = vec4(mix(vec3(0.25, 0.45, 0.80), vec3(0.72, 0.84, 0.95), vUV.y), 1.0) * vColor;
}", new int[0]));
            return fx.ToArray();
        }

        /// <summary>Effects/NVIDIA/FXAA: passes the scene render target (gScreenTexture, sampler 0) through.</summary>
        public static byte[] FxaaBytes()
        {
            MgfxWriter fx = SpriteEffect("FXAA_SCREEN_WIDTH", "FXAA_SCREEN_HEIGHT");
            fx.Texture("gScreenTexture");
            fx.Technique("FXAA", 0, fx.PixelShader(@"#version 120
uniform sampler2D ScreenSampler;
varying vec4 vColor;
varying vec2 vUV;
void main()
{
    gl_FragColor = texture2D(ScreenSampler, vUV) * vColor;
}", new int[0], ("ScreenSampler", "gScreenTexture", 0, null)));
            return fx.ToArray();
        }
    }
}
