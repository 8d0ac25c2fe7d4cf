/*
 * Draws one 64-pixel square per player, stacked vertically, into a render target that is bound to
 * the shared effect as "TankFlag". LoadContent must run first so the target exists. PreRender then
 * redraws the strip only when the player list reports it is current, and sets UpToDate so later
 * calls skip the work until it is cleared. Each square is a black frame around a picture or a
 * tinted fill.
 */
using System;

using Melradex;

using Microsoft.Xna.Framework.Graphics;

namespace BlockBase {
  
  public class Flag {
    
    public static RenderTarget2D Render;
    
    /// <summary>
    /// The target is Size wide and Size times MaxPlayers tall, so player index 3 gets the row
    /// starting at y 192.
    /// </summary>
    private static readonly int Size = 64;

    public static bool UpToDate = false;

    public static Texture2D MelradexFace;

    public static void LoadContent () {
      MelradexFace = MelradexGame.ContentManager.Load<Texture2D> ("UI/MyFace");
      Render = Drawing3D_V2.NewRenderTarget (Size, Size * Player.MaxPlayers, 0);
      Draws.Effect.Parameters["TankFlag"].SetValue (Render);
    }
    
    public static void PreRender () {
      if (Render != null && ! UpToDate && NetPlayerList.UpToDate) {
        lock (NetPlayerList.RenderUpToDateLock) {
          // Returns before UpToDate is set when the eight slots aren't all filled, so a later call
          // tries again.
          if (Player.Instances == null || Player.Instances.Length != 8 || Player.Instances[7] == null)
            return;
          UpToDate = true;
          MelradexGame.Draw2D.Device.SetRenderTarget (Render);
          MelradexGame.Draw2D.Device.Clear (Microsoft.Xna.Framework.Color.Transparent);
          MenusBlock.SB.Begin (Microsoft.Xna.Framework.Graphics.SpriteSortMode.Immediate,
                                Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend);
          foreach (Player P in Player.Instances) {
            try {
              Microsoft.Xna.Framework.Rectangle D = new Microsoft.Xna.Framework.Rectangle (0, Size * P.Index, Size, Size);
              Texture2D Tex = null;
              Microsoft.Xna.Framework.Color C;
              if (! NetGame.IsNetworkGame) {
                if (MelradexGame.Input != null && MelradexGame.Input.PadIndexFound && P.IsTheLocalPlayer) {
                  Tex = Player.LocalPlayerGamerPicture;
                  C = Microsoft.Xna.Framework.Color.White;
                } else {
                  Tex = MelradexGame.Draw2D.BlankTex;
                  // Non-local players in an offline game get a random block colour, which can
                  // change on each redraw.
                  C = new Microsoft.Xna.Framework.Color (Draws.BlockColors[Melradex.Utils.Random.Next (Draws.BlockColors.Length - 1)]);
                }
              } else if (P.NetPlayer != null && P.NetPlayer.RemotePictureReceived) {
                Tex = P.NetPlayer.IsInSession ? P.NetPlayer.Picture : MelradexGame.Draw2D.BlankTex;
                C = Microsoft.Xna.Framework.Color.White;
              } else {
                Tex = MelradexGame.Draw2D.BlankTex;
                // A remote picture that hasn't arrived yet is drawn transparent, so only the frame
                // shows.
                C = Microsoft.Xna.Framework.Color.Transparent;
              }
              MenusBlock.SB.Draw (MelradexGame.Draw2D.BlankTex, D, Microsoft.Xna.Framework.Color.Black);
              // Shrinks the square by 2 pixels per side, so 64 becomes 60 and a 2-pixel black
              // frame stays visible.
              D.X += 2; D.Y += 2; D.Width -= 4; D.Height -= 4;
              MenusBlock.SB.Draw (MelradexGame.Draw2D.BlankTex, D, Microsoft.Xna.Framework.Color.White);
              MenusBlock.SB.Draw (Tex, D, C);
            } catch (Exception) {}
          }
          MenusBlock.SB.End();
          MelradexGame.Draw2D.Device.SetRenderTarget (null);
        }
      }
    }  
  }
}
