/*
 * Maps gamepad input to gameplay and menu actions, and loads the game's permanent content at
 * startup. Input passes two static callbacks to its base class. EndFindPad loads signed-in gamer
 * settings and opens the main menu. buttonActionCB sends each button to the open menu, or to
 * pause, quit, gun switching or respawn. Update fires the gun and copies the triggers into the
 * altitude inputs each frame. LoadPermanentThings loads render content, then the rest, starts
 * worker threads, restores saved colors and options, and finally marks loading finished and queues
 * the intro level.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Melradex;
using Melradex.Threading;
using Melradex.Audio;
using Melradex.GamerServices;
using BlockData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BlockBase
{
    public class Input : Melradex.InputV3
    {
        public Input() : base(EndFindPad, buttonActionCB) { }

	private static void EndFindPad(GameTime gameTime)
	{
	    Player.LoadSignedInGamerSettings();
	    MenusBlock.ChangeMenu(MenusBlock.IDmain);
	}

        private Vector2 triggersPrevious = Vector2.Zero;

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            if (!PadIndexFound) return;
            if (!MelradexGame.Instance.IsActive) return;
            if(GUI.Menus.Enabled || GameplayInputDisabled)
            {
                Player.LocalPlayer.Movement.inputAltitudeUp = 0.0f;
                Player.LocalPlayer.Movement.inputAltitudeDown = 0.0f;
            }
            else
            {
                if(!QuakeCam.Enabled)
                {
		    // The right shoulder fires only while the free camera is disabled.
		    if (isPressedV3(Buttons.RightShoulder))
		    {
		        Player.LocalPlayer.gun.Shoot_Serial();
		    }
                }
            }
	    
	    // Trigger X feeds descent and Y feeds ascent, and triggersPrevious keeps this frame's
	    // values.
	    Player.LocalPlayer.Movement.inputAltitudeDown = Triggers.X;
	    Player.LocalPlayer.Movement.inputAltitudeUp = Triggers.Y;
            triggersPrevious = Triggers;
        }

        /// <summary>
        /// True during the intro, a load-screen transition, network loading, or while the local
        /// player spectates.
        /// </summary>
        public static bool GameplayInputDisabled
        {
            get
            {
                return (Updates.IsIntro || LoadScreen.Transition > 0 ||
                            (NetGame.IsNetworkGame && (NetGame.State == NetGame.StateT.Loading)) ||
			     Player.LocalPlayer.NetPlayer.IsSpectator);
            }
        }

	public static void buttonActionCB(GameTime gameTime, Buttons b, Melradex.Utils.Input.PressOrRelease pressOrRelease)
        {
            if (GUI.Menus.Enabled)
            {
                MenusBlock.CurrentMenu.HandleInput(b, pressOrRelease); return;
            }
            if (!MelradexGame.Instance.IsActive) return;
            if (GameplayInputDisabled)
            {
		// With gameplay input off, Start still opens the pause menu in a network game that is
		// loading or where the local player spectates. The intro and load-screen transitions
		// ignore every button.
		if (NetGame.IsNetworkGame)
		{
		    if ((NetGame.State == NetGame.StateT.Loading) ||
			Player.LocalPlayer.NetPlayer.IsSpectator)
		    {
			if ((pressOrRelease == Melradex.Utils.Input.PressOrRelease.Press) && (b == Buttons.Start))
			{
			    MenusBlock.ChangeMenu(MenusBlock.IDpause);
			}
		    }
		}
                return;
            }
            //not a menu
	    if (pressOrRelease == Melradex.Utils.Input.PressOrRelease.Press)
	    {
                switch (b) {
		    case Buttons.Start:
			MenusBlock.ChangeMenu(MenusBlock.IDpause);
			break;
		    case Buttons.Back:
			// The flag is set before the menu change, so the confirm menu is entered with it
			// already true.
			MenusBlock.QuitWasCalledFromGameplay = true;
			MenusBlock.ChangeMenu(MenusBlock.IDconfirmQuitToMainMenu);
			break;
		    case Buttons.B:
			Player.LocalPlayer.gun.Switch(false);
			break;
		    case Buttons.A:
                        // A respawns the player once dead long enough and no level is loading;
                        // otherwise a living player switches gun with true, where B uses false.
                        if (LevelData.Loading == false && Player.LocalPlayer.Movement.DeadLongEnoughToRespawn)
				Player.LocalPlayer.Movement.Reset_Serial();
			else
			if (Player.LocalPlayer.Movement.Dead == false)
			    Player.LocalPlayer.gun.Switch(true);
			break;
		}
	    }
        }
    }

    //########################################################################################

    public class ContentLoad
    {
	public static bool PreferencesSaveFileFound = false;

        public static void LoadPermanentThings()
        {
            // Render things ##############

            Draws.LoadContent();
            ScreenChoice.LoadContent();
            GUI.LoadContent();
            Updates.LoadContent();

            new Input();

            // camera: loaded here but not used in menus
            new QuakeCam(BlockBaseGame.CameraFOVdefault, BlockBaseGame.CameraNearPlane, BlockBaseGame.CameraFarPlane, 0.1f, 1.35f, false);
            // The camera is created disabled so menus start without it.
            QuakeCam.Instance.Disable();

            Projectile.LoadContent(Draws.Effect);
            Gun.LoadContent();

            // Each light's diffuse color becomes a grey of its component average, for example
            // (0.9, 0.6, 0.3) becomes (0.6, 0.6, 0.6). This happens before LevelData.LoadContent
            // receives the lights.
            Draws.Effect.DirectionalLight0.DiffuseColor = Vector3.One * (Draws.Effect.DirectionalLight0.DiffuseColor.X + Draws.Effect.DirectionalLight0.DiffuseColor.Y + Draws.Effect.DirectionalLight0.DiffuseColor.Z) / 3f;
            Draws.Effect.DirectionalLight1.DiffuseColor = Vector3.One * (Draws.Effect.DirectionalLight1.DiffuseColor.X + Draws.Effect.DirectionalLight1.DiffuseColor.Y + Draws.Effect.DirectionalLight1.DiffuseColor.Z) / 3f;
            Draws.Effect.DirectionalLight2.DiffuseColor = Vector3.One * (Draws.Effect.DirectionalLight2.DiffuseColor.X + Draws.Effect.DirectionalLight2.DiffuseColor.Y + Draws.Effect.DirectionalLight2.DiffuseColor.Z) / 3f;

            LevelData.LoadContent(MelradexGame.Instance, Draws.Effect, Draws.Effect.DirectionalLight0, Draws.Effect.DirectionalLight1, Draws.Effect.DirectionalLight2,
                            Draws.Effect.DiffuseColor, Draws.Effect.EmissiveColor, Draws.BlockColors, Updates.ResetOnNewLevel_Parallel, null, Updates.NewChunkCopyThread.ReadAndLaunchParallelCopy, ReadLevel.ReadCB, 0, 0);
            ChunkRebuild.RebuildThread.LoadContent();
            // This call uses the rebuild thread count, so RebuildThread.LoadContent must run
            // first.
            Chunk.LoadContentRuntime_Finalize(ChunkRebuild.RebuildThread.Threads.Length);



            // Not render things ############
            LevelEnvironment.LoadContent();
            Projectile.LoadContent_Finalize();
            SpecialBlocks.LoadContent();
            HiderBlocks.LoadContent();
            Tank.LoadContent();
            Movement.LoadContent();
            Player.LoadContent();
            ChunkRebuild.LoadContent();
            
            // The thread arguments are offsets from THREADS_COUNT: two tasks use THREADS_COUNT -
            // 1, saving uses THREADS_COUNT, and chunk copying uses THREADS_COUNT - 2.
            new ManagedThread(LevelData.THREADS_COUNT - 1).AddTask(new ThreadTask(LevelData.ReadTask));
            new ManagedThread(LevelData.THREADS_COUNT - 1).AddTask(new ThreadTask(Updates.UpdateParallel));
	    Updates.ThreadSave = new ManagedThread(LevelData.THREADS_COUNT);
	    Updates.NewChunkCopyThread.LoadContent(LevelData.THREADS_COUNT - 2);
            ReadLevel.LoadContent();

            SongsXACT.LoadContent("Musics", "Rock5songsSoundtrack", "cue1", false);

            BlockAudio.LoadContent();
            NetCallbacks.LoadContent();

    	    Storage.Initialize("BlocksAndRobotsV1");

	    int bytesCount;
	    // The save layout is one byte per robot color, followed by music, Y-axis and
	    // look-sensitivity bytes, so Length + 3 bytes are requested.
	    byte[] b = Storage.Load(Tank.RobotAllColors.Length + 3, out bytesCount);

	    // Colors are restored once at least Length bytes were read. Each byte is also scaled to
	    // 0..1 for the garage, so 255 gives 1.0 and 51 gives 0.2.
	    if (bytesCount >= Tank.RobotAllColors.Length)
	    for (int i = 0; i < Tank.RobotAllColors.Length; i ++)
	    {
		Tank.SetCustomColorAndSendNewColors(Player.LocalPlayer.Index, Tank.RobotAllColors[i], b[i]);
                MenusBlock.Garage.ColorChosen[i] = b[i] / ((float)byte.MaxValue);	// normalize
	    }

	    // Options are applied only when every byte was read and the sensitivity byte is nonzero;
	    // otherwise only music is set, to 0.
	    if (bytesCount == Tank.RobotAllColors.Length + 3 &&
		b[Tank.RobotAllColors.Length + 2] != 0)
	    {
		PreferencesSaveFileFound = true;
		MenusBlock.RenderCallbacks.Options.ValueMusic(b[Tank.RobotAllColors.Length]);
		MenusBlock.RenderCallbacks.Options.ValueYaxis(b[Tank.RobotAllColors.Length + 1]);
		MenusBlock.RenderCallbacks.Options.ValueLookSensitivity(b[Tank.RobotAllColors.Length + 2]);
	    }
	    else
	    {
		MenusBlock.RenderCallbacks.Options.ValueMusic(0);
	    }
	    // The cursor re-reads the option values after they have been set above.
	    MenusBlock.CursorOption.ReFetchValues();

        new AutoLock();

	    GC.Collect();

	    // This flag is raised only after all loading above has completed.
	    MelradexGame.ContentLoadFinished = true;

            Updates.CurrentLevelIndex = Updates.IntroLevelIndex;
	    // The intro level load is started through the threaded event rather than loaded inline.
	    LevelData.Load_SetThreadedEvent(Updates.CurrentLevelIndex);
	}
    }
}
