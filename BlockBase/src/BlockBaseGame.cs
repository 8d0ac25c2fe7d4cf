/*
 * Runs the game's main loop on top of MelradexGame. The constructor passes fixed settings and a
 * camera setup to the base class. Update drives input, the base update and the serial gameplay
 * update. Draw pre-renders transitions and then draws. A frame stopwatch is started in Update and
 * stopped at the end of Draw, so its reading covers both. Exceptions from either method go to one
 * shared handler that counts them instead of ending the game at once.
 */
using System;
using System.Threading;
using System.IO.IsolatedStorage;
using Melradex;
using Melradex.Data;
using Utils = Melradex.Utils;
using Melradex.Threading;
using Melradex.Networking;
using Melradex.Camera3D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MelradexDataTypes;
using Microsoft.Xna.Framework.GamerServices;
using BlockData;
namespace BlockBase
{
	public class BlockBaseGame : MelradexGame
	{
		// Camera values
		public static readonly float CameraFOVdefault = MathHelper.ToRadians(70f);
		public static readonly float CameraFOVmaxZoom = MathHelper.ToRadians(15f);
		public static readonly float CameraNearPlane = 0.1f;
		public static readonly float CameraFarPlane =  6000.0f;
		
		/// <summary>
		/// Returns the application-scoped isolated store; the constructor saves it in
		/// Storage.GetUserStore once at startup.
		/// </summary>
		public System.IO.IsolatedStorage.IsolatedStorageFile GetUserStore ()
		{
			return IsolatedStorageFile.GetUserStoreForApplication ();
		}
		public BlockBaseGame(string[] args) :
			base(MelradexGame.ID.BlockTank, 1280, "TODO_GAME_NAME_TANK", new ThreadTaskDelegate(ContentLoad.LoadPermanentThings), 16f/9, false, true, ArgumentsHasFullscreen (args), false, false, false, true, new Setup(CameraFOVdefault, CameraFOVmaxZoom, 16f/9, CameraNearPlane, CameraFarPlane))
		{
			// GetUserStorage is not called on the PS3, thus no choice as to put it here
			Storage.GetUserStore = GetUserStore ();
			this.TargetElapsedTime = TimeSpan.FromSeconds(0.03336670079783434);
		}
		protected override void Initialize()
        {	
			DebugInfoOverrideSpriteBatch = false;
			base.Initialize();
			Draw2D.Font.LineSpacing -= 10;
			Thread.CurrentThread.SetProcessorAffinity (new int[]{1});
		}
        protected override void LoadContent()
        {            
            base.LoadContent();
        }
		public static int ExceptionCount = 0;		
        protected override void Update(GameTime gameTime)
        {
			// Menus are created lazily, on the first update after MenusBlock reports it has been
			// pre-rendered, and only once, since GUI.Menus is no longer null after that.
			if (MenusBlock.HasBeenPreRendered && GUI.Menus == null)
				GUI.Menus = new MenusBlock ();
			
			try
			{
			// The stopwatch restarts here and stops only at the end of Draw, so frameTimePrevious
			// spans the update and the draw of the same frame.
			Draws.chronoFrame.Reset ();
			Draws.chronoFrame.Start ();
			
            StartOfFrame(gameTime);
			
			// "Please, Update gameplay stuff silently during the title screen. (no sound)",
			// actually this might not be a bad idea when playing an online game
			// Because it will lighten the load in the Draw() when the question is asked
			UpdateGameplay = true;
				
			if (ContentLoadFinished)
			{		
				foreach (Player pl in Player.Instances)
					pl.gun.StartFrame();
				
				Debug_TimeRuler_BeginMark("U INPUT", Color.LightPink);
				Input.Update(gameTime);
				Debug_TimeRuler_EndMark("U INPUT");
				
				// While an exit is deferred, input is still read, but the base update and the
				// serial gameplay update are skipped.
				if (!Updates.DeferredExit)
				{
					Debug_TimeRuler_BeginMark("U BASE", Color.White);
					base.Update (gameTime);
					Debug_TimeRuler_EndMark("U BASE");
					Updates.UpdateSerial (gameTime);
				}
			}
			}
			catch (Exception e)
			{
				// After the error is counted, the input's previous states are still advanced, so
				// the next frame compares against this frame's input.
				HandleMainThreadException (e);
				((Utils.Input) Input).UpdatePreviousStates ();
			}
        }		
        protected override void Draw(GameTime gameTime)
        {	
			try
			{
			if (ContentLoadFinished)
				ObjDrawUpdateWithTransition_UsingRenderTarget.PreRenderAll (gameTime);			
			Draws.Draw (gameTime);
			
			if (ContentLoadFinished)
				base.Draw (gameTime);			
			Draws.chronoFrame.Stop ();
			Draws.frameTimePrevious = (int) Draws.chronoFrame.ElapsedMilliseconds;
			}
			catch (Exception e)
			{
				HandleMainThreadException (e);
			}
        }
		/// <summary>
		/// Both Update and Draw use this handler. Each caught exception raises ExceptionCount. Once
		/// the count reaches 150, a new exception wrapping the latest one is thrown out of the game
		/// loop.
		/// </summary>
		private static void HandleMainThreadException(Exception e)
		{
			Utils.BreakDebugger (e);
			ExceptionCount ++;
				
			if (ExceptionCount >= 150)
				throw new Exception("", e);
		}
	}
}
