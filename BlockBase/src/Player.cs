/*
 * Holds the fixed set of eight players. Index 0 is the local player, and every other index gets a
 * Bot. LoadContent must run before Instances or LocalPlayer is used; it builds all players and
 * pushes the garage colors to the tanks. The static methods load the local gamer's profile and
 * pick spawn positions. Each instance's UpdateSerial picks an offline bot's loadout, moves the
 * optional orbit camera, then updates movement and the gun.
 */
using System;
using Melradex;
using Utils = Melradex.Utils;
using Melradex.Networking;
using Melradex.Threading;
using Melradex.Data;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MelradexDataTypes;
using Microsoft.Xna.Framework.GamerServices;
using BlockData;
namespace BlockBase
{
	public class Player
	{
		public const int MaxPlayers = 8;
		private const int localIndex = 0;   
		public readonly int Index;
		public float Scale;
		public NetPlayer NetPlayer;
		public readonly Bot Bot; 
		public static readonly string developerName = "Sample Developer";
		/// <summary>
		/// Order matters: index 0 (MG) is the fallback a bot takes when it keeps drawing Railgun.
		/// </summary>
		private static readonly Gun.Type[] possibleLoadouts = new Gun.Type[] {Gun.Type.MG, Gun.Type.Shotgun, Gun.Type.Railgun};
		
		public static Texture2D LocalPlayerGamerPicture = null;
		public static string   LocalPlayerGamerTag = "LOCAL PLAYER";
		public static Player[] Instances; 
		public static Player LocalPlayer {get{return Instances [localIndex];}}
		public bool IsDeveloper;

		public bool IsTheLocalPlayer {get{return Index == localIndex;}}

		public bool LoadOutIsChosen;
		public int loadoutChoiceIndex;
		public float ObscuredRatio;
		public Gun.Type LoadOutChoice { get { return possibleLoadouts [loadoutChoiceIndex]; } }
		public Gun gun;

		public Movement Movement;
		public Tank Tank;
		public AvatarTank Avatar;
		public static void LoadContent()
		{
			Instances = new Player[Player.MaxPlayers];

			for (int i = 0; i < Player.MaxPlayers; i++)
				Instances [i] = new Player (i);
			
			for (int i = 0; i < Tank.RobotAllColors.Length; i++)
	            Tank.RobotAllColors [i] [0] = MenusBlock.Garage.ColorByRatioStatic (MenusBlock.Garage.ColorChosen [i]).ToVector3 ();
			
			Tank.SendNewColors ();
		}		
		/// <summary>
		/// Uses the first signed-in gamer on the input's PlayerIndex whose profile loads without
		/// throwing. An exception moves on to the next signed-in gamer. If none succeeds, the
		/// defaults are loaded instead.
		/// </summary>
		public static void LoadSignedInGamerSettings()
		{
			MenusBlock.PanelControlsReadyToRender = true;
			Flag.UpToDate = false;
			
			foreach(SignedInGamer sg in SignedInGamer.SignedInGamers)
				if (sg.PlayerIndex == ((Utils.Input) MelradexGame.Input).PlayerIndex)
			{
				try
				{
					// Load gamerpic
					if (LocalPlayerGamerPicture != null && !LocalPlayerGamerPicture.IsDisposed && LocalPlayerGamerPicture != Flag.MelradexFace && LocalPlayerGamerPicture != MelradexGame.Draw2D.BlankTex)
						LocalPlayerGamerPicture.Dispose ();
					
					LocalPlayer.IsDeveloper = sg.Gamertag == developerName;
					
					// The developer account gets the shared face texture and no stream is opened;
					// a null resource is allowed in a using statement.
					using (System.IO.Stream picture = LocalPlayer.IsDeveloper ? null : sg.GetProfile().GetGamerPicture())
						LocalPlayerGamerPicture = LocalPlayer.IsDeveloper ? Flag.MelradexFace : Texture2D.FromStream(MelradexGame.Draw2D.Device, picture); 
					
					// Load gamertag
					LocalPlayerGamerTag = Utils.SafeNetName(sg.Gamertag);
					// A gamertag that SafeNetName reduces to nothing falls back to the default
					// tag.
					if (LocalPlayerGamerTag.Length == 0)
						LocalPlayerGamerTag = "LOCAL PLAYER";				
					
					// Load avatar
					LocalPlayer.Avatar.BuildAvatarAsyncObject = AvatarDescription.BeginGetFromGamer(sg, LocalPlayer.Avatar.BuildAvatarCB, new object());
					
					// Load movement settings
					Movement.MoveWithRightThumbStick = sg.GameDefaults.MoveWithRightThumbStick;
					// The profile's inverted Y axis is applied only when no preferences save file
					// was found, so saved preferences take priority.
					if (sg.GameDefaults.InvertYAxis && !ContentLoad.PreferencesSaveFileFound)
					{
						MenusBlock.RenderCallbacks.Options.ValueYaxis(1);
						MenusBlock.CursorOption.ReFetchValues ();
					}
					return;
				}
				catch (Exception){}
			}
			
			LoadDefaultSettings();
		}
		static void LoadDefaultSettings()
		{
			LocalPlayer.Avatar.BuildAvatarCB (null);
			LocalPlayerGamerPicture = MelradexGame.Draw2D.BlankTex;
			LocalPlayerGamerTag = "LOCAL PLAYER";
			Movement.MoveWithRightThumbStick = false;
		}

		/// <summary>
		/// Loadouts count as already chosen during the intro, so bots skip the loadout draw in
		/// UpdateSerial.
		/// </summary>
		public static void ResetAll_Serial()
		{
			foreach (Player p in Instances)
			{
				p.Reset_Serial ();
				p.LoadOutIsChosen = Updates.IsIntro;
			}
		}
		public void Reset_Serial()
		{
			Movement.Reset_Serial();
			gun.Reset_Serial ();
			// Bot is null for the local player, so only offline bots switch guns here.
			if (!IsTheLocalPlayer && !NetGame.IsNetworkGame)
				Bot.SwitchGun();
			// Setting -1 restarts the shadow fade used by UpdateShadowTransition.
			timeOfStartDrawShadow = -1.0;
 		}		
		/// <summary>
		/// Player 0 uses the fixed intro position. Others start within ±90 of (240, 240, 191) and
		/// drop in steps of 10 until the block 40 units below is solid. If no such block is found,
		/// the loop ends with Y at 20.
		/// </summary>
		public static Vector3 InitPosIntro(int pIndex)
		{
			if (pIndex == 0)
				return Updates.IntroPlayerPos;
			
			Vector3 pos = new Vector3(240 + MathHelper.Lerp(-90, 90, Utils.RandomRatio), 240, 191 + MathHelper.Lerp(-90, 90, Utils.RandomRatio));
			
			for (int h = (int) pos.Y; h >= 20; h -= 10)
			{
				pos.Y = h;
				
				if (LevelData.Current.IsSolid((int) pos.X, h - 40, (int) pos.Z))
					break;
			}
			return pos;
		}
		/// <summary>
		/// Picks a random X and Z inside the level and lowers Y from 30 above the top, in steps of
		/// 5, until the point 30 below is solid or Y reaches 31. A spot failing CheckInitPos is
		/// drawn again. On the 50th retry the random point is returned at the level's top height
		/// without any check.
		/// </summary>
		public static Vector3 InitPos(int pIndex, int recursiveCount)
		{
			if (Updates.IsIntro)
				return InitPosIntro (pIndex);
			
            Vector3 pos = new Vector3(
            	LevelData.Current.Size.X * Utils.RandomRatio, 
            	LevelData.Current.Size.Y,
            	LevelData.Current.Size.Z * Utils.RandomRatio);
			
			const int MaxTry = 50;
			if (recursiveCount >= MaxTry)
				return pos;

			pos.Y += 30;
            while (pos.Y > 31 && !LevelData.Current.IsSolid(Point3D.ConvertFromFloat(pos + Vector3.Down * 30)))
                pos.Y -= 5;

            // A point without ground all around it is drawn again.
            if (!CheckInitPos(pos))
                return InitPos(pIndex, recursiveCount + 1);
            return pos;
        }
        /// <summary>
        /// Tests four diagonal points 10 units away in X and Z. Each must have a solid block at
        /// some height from the spawn's Y down to 10, sampled every 5 units.
        /// </summary>
        static bool CheckInitPos(Vector3 initPos)
        {
            for (int dx = -1; dx <= 1; dx += 2)
                for (int dz = -1; dz <= 1; dz += 2)
                {
                    int x = (int)initPos.X + dx * 10, z = (int)initPos.Z + dz * 10;
                    bool found = false;

                    for (int y = (int)initPos.Y; !found && y >= 10; y -= 5)
                        found = LevelData.Current.IsSolid(x, y, z);

                    if (!found)
                        return false;
                }
            return true;
        }
		public Player(int index)
		{
			Index = index;
			Scale = 1.0f;
			gun = new Gun (this);
			Tank = new Tank (this);
			Movement = new Movement (this);
			Avatar = new AvatarTank (this);

			// Only non-local players get a Bot, which is why bot calls elsewhere are guarded by
			// IsTheLocalPlayer.
			if (!IsTheLocalPlayer)
				Bot = new Bot (this);

			NetPlayer = new NetPlayer (Index);


		}
        /// <summary>
        /// The cross product with Up vanishes when the aim is exactly straight up or down, so the
        /// direction is nudged by 0.05 in X and renormalized. Any other direction is used as given.
        /// </summary>
        public static Matrix OrientationFromDirNotUp(Vector3 aimDir)
		{
			Matrix result = Matrix.Identity;

            if (aimDir == Vector3.Up || aimDir == Vector3.Down)
            {
                aimDir.X += 0.05f;
                aimDir.Normalize();
            }

            result.Forward = aimDir;
            result.Left = Vector3.Normalize(Vector3.Cross(Vector3.Up, result.Forward));
            result.Up = Vector3.Normalize(Vector3.Cross(result.Forward, result.Left));

            return result;
        }
		public void UpdateSerial(bool useAlternateCamera)
		{
			// An offline bot draws a random loadout up to 11 times while it keeps landing on
			// Railgun. If it is still Railgun, the bot falls back to index 0. A gun choice the
			// loadout does not allow is replaced by Mortar.
			if (!LoadOutIsChosen && !NetGame.IsNetworkGame && !IsTheLocalPlayer)
			{
				int tryCount = 0;
				do
				{
					Bot.ChooseLoadout (Utils.Random.Next (possibleLoadouts.Length));
				}
				while (LoadOutChoice == Gun.Type.Railgun && tryCount++ < 10);
				
				if (LoadOutChoice == Gun.Type.Railgun)
					Bot.ChooseLoadout (0);
				
				if (gun.ChoiceNotAllowedWithCurrentLoadout)
					gun.type = Gun.Type.Mortar;
					
				LoadOutIsChosen = true;
			}

			if (IsTheLocalPlayer)
			if (useAlternateCamera)
			{
				// The local player's orbit camera circles the level center once every 30 seconds.
				// Its radius is 0.3 of the larger horizontal level size, at 1.1 of the level's
				// height, and it looks toward a point at 0.2 of the height. Each frame moves the
				// camera 10% toward that target, which smooths the motion.
				Vector2 offFrac = Utils.MoveInCircle((float) MelradexGame.gameTime.TotalGameTime.TotalSeconds / 30 % 1) * Math.Max(LevelData.Current.Size.X, LevelData.Current.Size.Z) * 0.3f;
			   				
				Vector3 camPos = new Vector3(LevelData.Current.Size.X / 2 + offFrac.X, LevelData.Current.Size.Y * 1.1f, LevelData.Current.Size.Z / 2 + offFrac.Y);
				Vector3 camLook = Vector3.Normalize(new Vector3(LevelData.Current.Size.X / 2, LevelData.Current.Size.Y * 0.2f, LevelData.Current.Size.Z / 2) - camPos);
				Vector3 upLook = Vector3.Up;
				MelradexGame.Instance.Camera.Change(Vector3.Lerp(MelradexGame.Instance.Camera.Pos, camPos, 0.1f), Vector3.Lerp(MelradexGame.Instance.Camera.LookDirection, camLook, 0.1f), Vector3.Lerp(MelradexGame.Instance.Camera.Up, upLook, 0.1f));
			}

			// A disabled player is parked at Tank.NotEnabledPos in the shared position table, and
			// its movement and gun are not updated.
			if (!NetPlayer.Enabled)
			{
				Movement.AllPositions [Index] = Tank.NotEnabledPos;
				return;
			}
			Movement.Update (useAlternateCamera);
			gun.UpdateSerial (this);
		}
		double timeOfStartDrawShadow;
		/// <summary>
		/// Returns 0 while no shadow is drawn. Once drawing starts, it records the start time and
		/// ramps up with Updates.Time.TimeSince, capped at 1.
		/// </summary>
		public void UpdateShadowTransition(bool shadowDrawn, out float shadowTransition)
		{
			if (!shadowDrawn)
				timeOfStartDrawShadow = -1;
			else
			if (timeOfStartDrawShadow < 0)
				timeOfStartDrawShadow = Updates.Time.CurrentTime;
			
			shadowTransition = timeOfStartDrawShadow < 0 ? 0 : Math.Min(1, Updates.Time.TimeSince(timeOfStartDrawShadow));
		}
	}
}
