#define PC

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Melradex;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
#if PC
using Microsoft.Xna.Framework.Storage;
#endif
#if PC
#endif
using System.Xml.Serialization;
using System.Text;
using Melradex.DebugTools;
using Melradex.Networking;
using System.Linq;
#if XBOX
#endif

namespace BlockBase
{
    public class NetScores
    {
        public const int GapTop = 100;
        static readonly StringBuilder scoreLabel = new StringBuilder(20);
        static readonly string Separator = "/";
        static readonly List<int> SortedIndexes = new List<int>(8);
        private const float ValueScale = .8f;

        public static bool Enabled
        {
            get
            {
                if (NetGame.IsNetworkGame)
                    return LoadScreen.Finished && (   GUI.Menus.Enabled ? NetGame.State == NetGame.StateT.PostGame : MelradexGame.Input.isPressedV3(Buttons.Y)   );
                else
                    return !Updates.IsIntro && LoadScreen.Finished && !NetGame.IsFreeRoam && (GUI.Menus.Enabled ? MenusBlock.IsWatchingBotResults : MelradexGame.Input.isPressedV3(Buttons.Y));
            }
        }


        public static void Render()
        {
            LabelsRender.Draw(LabelsRender.Type.Scores, new Vector2(MelradexGame.ViewportSize.X / 2, 33), Color.Red);
            SortedIndexes.Clear();
            foreach (Player player in Player.Instances)
            {
                if (NetGame.IsNetworkGame ? player.NetPlayer.IsInSession : player.NetPlayer.Enabled)
                {
                    bool inserted = false;
                    for (int i = 0; !inserted && i < SortedIndexes.Count; i++)
                    {
                        if (player.NetPlayer.HasBetterScoreThan(Player.Instances[SortedIndexes[i]].NetPlayer))
                        {
                            SortedIndexes.Insert(i, player.Index);
                            inserted = true;
                        }
                    }
                    if (!inserted)
                        SortedIndexes.Add(player.Index);
                }
            }
            int gapTop = GapTop;
            int gapLeft = 50;
            int gapLeftName = gapLeft + MenusBlock.Background.Width;
            int gapLeftKills = gapLeftName + 40;
            int gapLeftDeaths = gapLeftKills + 80;
            int gapLeftLatency = gapLeftDeaths + GapTop;
            LabelsRender.Draw(LabelsRender.Type.Kills, new Vector2(gapLeftKills, 66), Color.White);
            LabelsRender.Draw(LabelsRender.Type.Deaths, new Vector2(gapLeftDeaths, 66), Color.White);
            if (NetGame.IsNetworkGame)
                LabelsRender.Draw(LabelsRender.Type.Latency, new Vector2(gapLeftLatency, 66), Color.White);
            gapLeftKills += 20;
            gapLeftDeaths += 20;
            gapLeftLatency += 20;
            foreach (int i in SortedIndexes)
            {
                NetPlayer npc = Player.Instances[i].NetPlayer;
                Color color = Player.Instances[i].IsTheLocalPlayer ? Color.Gold : Color.White;
                Rectangle sourceRect = npc.SourceRect;
                if (NetGame.IsNetworkGame)
                    MenusBlock.SB.Draw(NetPlayerList.Render, new Rectangle(gapLeft, gapTop, sourceRect.Width, sourceRect.Height), sourceRect, Color.White);
                else
                    LabelsRender.DrawBot(i, new Vector2(gapLeft + 50, gapTop - MelradexGame.Draw2D.Font.LineSpacing / 4));
                if (NetGame.IsNetworkGame && npc.NetGamer.IsTalking)
                    MenusBlock.SB.Draw(NetPlayerList.IconMic, new Vector2(gapLeftName, gapTop), new Color(Vector3.One * MathHelper.Lerp(.4f, 1, MelradexGame.PulsingRatioSmooth(MelradexGame.gameTime, .66f))));
                if (npc.IsSpectator)
                    LabelsRender.Draw(LabelsRender.Type.Spectator, new Vector2(gapLeftKills, gapTop), color);
                else if (NetGame.IsNetworkGame && !npc.HasLoadedLevel)
                    LabelsRender.Draw(LabelsRender.Type.Loading, new Vector2(gapLeftKills, gapTop), color);
                else
                {
                    DrawValue(npc.Kills, gapLeftKills, gapTop, color);
                    DrawValue(npc.Deaths, gapLeftDeaths, gapTop, color);
                    if (NetGame.IsNetworkGame)
                    {
                        DrawValue(npc.LatestLatency, gapLeftLatency, gapTop, color);
                        if (ScreenChoice.ChooseDebug.ShowClockDiff)
                        {
                            MenusBlock.SB.DrawString(MelradexGame.Draw2D.Font, Separator, new Vector2(gapLeftLatency + 55, gapTop), color);
                            DrawValue(npc.LatestTimeDeviation.X, gapLeftLatency + 60, gapTop, color);
                        }
                    }
                }
                gapTop += MenusBlock.Background.Height;
            }
            if (!NetGame.IsNetworkGame)
                return;
            gapTop = MelradexGame.ViewportSizePoint.Y - 50;
            gapLeft = 60;
            scoreLabel.Length = 0;
            scoreLabel.AppendNumber(Melradex.Networking.Utils.BytesPerSecondSent / 1000f);
            LabelsRender.Draw(LabelsRender.Type.RateUp, new Vector2(gapLeft, gapTop), Color.White);
            MenusBlock.SB.DrawString(MelradexGame.Draw2D.Font, scoreLabel, new Vector2(gapLeft + 150, gapTop), Color.White);
            LabelsRender.Draw(LabelsRender.Type.RateUnits, new Vector2(gapLeft + 200, gapTop), Color.White);
            gapLeft = MelradexGame.ViewportSizePoint.X / 2;
            scoreLabel.Length = 0;
            scoreLabel.AppendNumber(Melradex.Networking.Utils.BytesPerSecondReceived / 1000f);
            LabelsRender.Draw(LabelsRender.Type.RateDown, new Vector2(gapLeft, gapTop), Color.White);
            MenusBlock.SB.DrawString(MelradexGame.Draw2D.Font, scoreLabel, new Vector2(gapLeft + 150, gapTop), Color.White);
            LabelsRender.Draw(LabelsRender.Type.RateUnits, new Vector2(gapLeft + 200, gapTop), Color.White);
        }

        private static void DrawValue(int value, int gapLeft, int posY, Color color)
        {
            scoreLabel.Length = 0;
            scoreLabel.AppendNumber(value);
            Vector2 offset = MelradexGame.Draw2D.FontTitle.MeasureString(scoreLabel) * .5f * ValueScale;
            Vector2 pos = new Vector2(gapLeft, posY - 7) + offset;
            MenusBlock.SB.DrawString(MelradexGame.Draw2D.FontTitle, scoreLabel, pos, Color.Black, 0, offset, 1, SpriteEffects.None, 0f);
            MenusBlock.SB.DrawString(MelradexGame.Draw2D.FontTitle, scoreLabel, pos, color, 0, offset, ValueScale, SpriteEffects.None, 0f);
        }

        
        public class LabelsRender
        {
            public enum Type    { Scores, Spectator, Kills, Deaths, Latency, Loading, RateUp, RateDown, RateUnits }
            private const int TypesCount = 16;
            public static RenderTarget2D Render;
            private static Vector2 OriginTitle;
            public static bool UpToDate = false;

            static Rectangle[] SourceRects = new Rectangle[TypesCount];

            private static string Label(Type type)
            {
                switch (type)
                {
                    case Type.Scores: return "SCORES";
                    case Type.Spectator: return "SPECTATOR";
                    case Type.Kills: return "KILLS";
                    case Type.Deaths: return "DEATHS";
                    case Type.Latency: return "LATENCY";
                    case Type.Loading: return "LOADING";
                    case Type.RateUp: return "    UP RATE";
                    case Type.RateDown: return "DOWN RATE";
                    case Type.RateUnits: return "KB/S";
                    default: throw new NotSupportedException();
                }
            }
            private static SpriteFont Font(Type type)
            {
                if (type == Type.Scores) return MelradexGame.Draw2D.FontTitle;
                return MelradexGame.Draw2D.Font;
            }



            public static void PreRender()
            {
                if (UpToDate) return;// no need to recompute this

                Render = Drawing3D_V2.NewRenderTarget((int)MelradexGame.Draw2D.FontTitle.MeasureString(Label(Type.Spectator)).X + 20, MelradexGame.Draw2D.FontTitle.LineSpacing * TypesCount);
                OriginTitle = new Vector2((int)MelradexGame.Draw2D.FontTitle.MeasureString(Label(Type.Scores)).X / 2, MelradexGame.Draw2D.FontTitle.LineSpacing / 2);

                MelradexGame.Draw2D.Device.SetRenderTarget(Render);
                MelradexGame.Draw2D.Device.Clear(Color.Transparent);
                MenusBlock.SB.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                Vector2 pos = Vector2.Zero;
                Type type = Type.Scores;
                while (Enum.IsDefined(typeof(Type), type))
                {
                    MenusBlock.DrawStringOutlined(Label(type), Font(type), pos, Color.White, 1, 2, false);
                    SourceRects[(int)type] = new Rectangle(0, (int)pos.Y, Render.Width, MelradexGame.Draw2D.FontTitle.LineSpacing);
                    type = (Type)((int)type + 1);
                    pos.Y += MelradexGame.Draw2D.FontTitle.LineSpacing;
                }
                const int BotNamesCount = 7;// names
                for (int i = 1; i <= BotNamesCount; i++)
                {
                    MenusBlock.DrawStringOutlined(Bot.Name(i), MelradexGame.Draw2D.FontTitle, pos, Color.White, ValueScale, 2, false);
                    SourceRects[(int)type] = new Rectangle(0, (int)pos.Y, Render.Width, MelradexGame.Draw2D.FontTitle.LineSpacing);
                    type = (Type)((int)type + 1);
                    pos.Y += MelradexGame.Draw2D.FontTitle.LineSpacing;
                }
                MenusBlock.SB.End();
                MelradexGame.Draw2D.Device.SetRenderTarget(null);
                UpToDate = true;
            }
            public static void Draw(Type type, Vector2 pos, Color color)
            {
                MenusBlock.SB.Draw(Render, pos, SourceRects[(int)type], color, 0, type == Type.Scores ? OriginTitle : Vector2.Zero, 1, SpriteEffects.None, 0f);
            }
            public static void DrawBot(int botIndex, Vector2 pos)
            {
                if (Player.Instances[botIndex].IsTheLocalPlayer)
                    MenusBlock.DrawStringOutlined(Player.LocalPlayerGamerTag, MelradexGame.Draw2D.FontTitle, pos, Color.Gold, ValueScale, 2, false);
                else
                    MenusBlock.SB.Draw(Render, pos, SourceRects[(int)Type.RateUnits + botIndex], Color.White);
            }
        }
    }
}
