using System;
using System.IO.IsolatedStorage;
using System.Linq;
using BlockBase;
using BlockData;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;
using Player = BlockBase.Player;

/// <summary>Jobs of the game run headless from its start, through its own code and keys.</summary>
[Collection("Game")]
public class GameTests
{
	readonly GameFixture game;

	public GameTests(GameFixture game) { this.game = game; }

	/// <summary>Loads a level through the load screen, as the menus do, and waits until it is shown.</summary>
	void Load(int level)
	{
		game.On(() => LoadScreen.InitiateLoad(level));
		Assert.True(game.RunUntil(() => Updates.CurrentLevelIndex == level && LevelData.ReadyForDisplay && !LevelData.Loading && LoadScreen.Finished, 1500));
	}

	/// <summary>From PRESS A and MAIN, chooses the buttons in turn (MenusBlock field names) with the keys.</summary>
	void Choose(params string[] buttons)
	{
		game.On(() => { Guide.SimulateTrialMode = true; MenusBlock.ChangeMenu(MenusBlock.IDpressA); });
		game.Frames(12);
		game.Menus(Keys.Space);
		foreach (string button in buttons)
		{
			Assert.True(game.Select(button), button);
			game.Menus(Keys.Space);
		}
	}

	/// <summary>On a picker (CHOOSE LEVEL, HOW MANY BOTS?), moves its cursor to the row and presses A.</summary>
	void Pick(ScreenChoice choice, int row)
	{
		for (int i = 0; i < 8 && choice.Selection != row; i++)
			game.Menus(choice.Selection < row ? Keys.S : Keys.W);
		Assert.Equal(row, choice.Selection);
		game.Menus(Keys.Space);
	}

	/// <summary>
	/// Started as Program.Main starts it, the game loads its permanent content and the intro
	/// level 99 and builds the menus; at PRESS A the A key binds the keyboard and opens MAIN;
	/// QUIT then YES asks the game to exit (here the exit is refused, to keep the game for the
	/// other tests).
	/// </summary>
	[Fact]
	public void TheStartReachesTheMainMenuWithAAndQuitYesExits()
	{
		Assert.Equal(Updates.IntroLevelIndex, game.StartLevel);
		Assert.IsType<MenusBlock>(GUI.Menus);
		Load(Updates.IntroLevelIndex);
		game.On(() => MenusBlock.ChangeMenu(MenusBlock.IDpressA));
		game.Frames(12);
		Assert.Equal(MenusBlock.IDpressA, game.Menu);
		game.Menus(Keys.Space);
		Assert.True(game.Input.PadIndexFound);
		Assert.Equal(MenusBlock.IDmain, game.Menu);

		Assert.True(game.Select("BUTTONmainQuit"));
		game.Menus(Keys.Space);
		Assert.True(game.Select("BUTTONconfirmQuit"));
		// YES forgets the level's blocks and asks to exit: the exit is refused and the intro
		// reloaded, as after any world change, to keep the game for the other tests.
		bool deferredExit = false;
		EventHandler<ExitingEventArgs> refuse = (s, e) =>
		{
			e.Cancel = true;
			deferredExit = Updates.DeferredExit;
			Updates.DeferredExit = false;
			Updates.ChangeLevel_Serial(Updates.IntroLevelIndex);
		};
		game.Game.Exiting += refuse;
		try
		{
			game.Press(Keys.Space);
			Assert.True(deferredExit);
		}
		finally
		{
			game.Game.Exiting -= refuse;
		}
		Assert.True(game.RunUntil(() => LevelData.ReadyForDisplay && !LevelData.Loading, 1500));
		game.On(() => MenusBlock.ChangeMenu(MenusBlock.IDmain));
	}

	/// <summary>
	/// The intro (terrain, helicopters, water, sky, menus) draws through BlockEffect with no error
	/// counted and no GL error, and the picture is not one flat colour.
	/// </summary>
	[Fact]
	public void TheIntroDrawsWithoutErrorAndNotFlat()
	{
		Load(Updates.IntroLevelIndex);
		Func<int> glError = () => game.On(() => Convert.ToInt32(((Delegate)typeof(Game).Assembly.GetType("MonoGame.OpenGL.GL").GetField("GetError", GameFixture.Any).GetValue(null)).DynamicInvoke()));
		glError();
		game.Frames(30);
		Assert.Equal(0, BlockBaseGame.ExceptionCount);
		Assert.Equal(0, glError());
		Assert.IsType<BlockShader.BlockEffect>(Draws.Effect);
		Color[] pixels = game.Pixels();
		Assert.True(pixels.Distinct().Count() > 100);
	}

	/// <summary>
	/// The helicopter's parts are read through their bone: the positions take its translation,
	/// the normals only its rotation.
	/// </summary>
	[Fact]
	public void ModelNormalsTurnWithTheirBoneAndAreNotMovedByIt()
	{
		var vertex = new Tank.VertexPositionNormal { Position = Vector3.UnitX, Normal = Vector3.UnitX };
		Matrix bone = Matrix.CreateRotationY(MathHelper.PiOver2) * Matrix.CreateTranslation(0, 5, 0);
		int first = 0;
		bool mirrorX = false;
		Vector3 v0, v1, v2, n0, n1, n2;
		ModelAmbientOcclusion.ComputeNormals = true;
		ModelAmbientOcclusion.ExtractFaceInfoFromVB(new Microsoft.Xna.Framework.Graphics.ModelMeshPart(), ref bone, 1f, new ushort[3], new[] { vertex }, ref first, ref mirrorX, out v0, out v1, out v2, out n0, out n1, out n2);
		ModelAmbientOcclusion.ComputeNormals = false;
		Assert.True(Vector3.Distance(new Vector3(0, 5, -1), v0) < 1e-5f);
		Assert.True(Vector3.Distance(-Vector3.UnitZ, n0) < 1e-5f);
	}

	/// <summary>PLAY, OFFLINE TRAINING, CHOOSE LEVEL: in the trial, level 2 shows the trial screen.</summary>
	[Fact]
	public void Level2IsRefusedInTheTrial()
	{
		Choose("BUTTONmainPlay", "BUTTONplayTraining");
		Assert.Equal(MenusBlock.IDchooseLevel, game.Menu);
		int level = Updates.CurrentLevelIndex;
		Pick(ScreenChoice.ChooseLevel, 2);
		Assert.Equal(MenusBlock.IDerrorTrialLevel, game.Menu);
		Assert.True(level == Updates.CurrentLevelIndex && !LoadScreen.Enabled);
	}

	/// <summary>
	/// OPTIONS: music off, Y axis inverted, look speed at its maximum; B saves them on the save
	/// thread, and the save reads back whole, as the start-up load accepts it.
	/// </summary>
	[Fact]
	public void OptionsAreSavedWhenLeftAndReadBack()
	{
		string name = "GameTests" + Guid.NewGuid().ToString("N");
		game.On(() => Storage.Initialize(name));
		try
		{
			Choose("BUTTONmainSettings", "BUTTONsettingsOptions");
			Assert.Equal(MenusBlock.IDoptions, game.Menu);
			game.On(() => { MenusBlock.RenderCallbacks.Options.ValueMusic(0); MenusBlock.RenderCallbacks.Options.ValueYaxis(0); MenusBlock.CursorOption.ReFetchValues(); });
			Assert.True(game.Select("BUTTONoptionsMusic"));
			game.Menus(Keys.Space);
			Assert.True(game.Select("BUTTONoptionsYaxis"));
			game.Menus(Keys.Space);
			Assert.True(game.Select("BUTTONoptionsLookSensitivity"));
			game.Hold(40, Keys.D);
			Assert.Equal((1, 1, 256), (MenusBlock.RenderCallbacks.Options.ValueMusic(null), MenusBlock.RenderCallbacks.Options.ValueYaxis(null), MenusBlock.RenderCallbacks.Options.ValueLookSensitivity(null)));

			game.Menus(Keys.Back);
			Assert.Equal(MenusBlock.IDsettings, game.Menu);
			int length = 0;
			byte[] saved = null;
			Assert.True(game.RunUntil(() => (saved = Storage.Load(7, out length)) != null && length == 7, 100));
			Assert.Equal(1, saved[4]);
			Assert.Equal(1, saved[5]);
			Assert.NotEqual(0, saved[6]);
		}
		finally
		{
			game.On(() =>
			{
				Storage.Initialize("BlocksAndRobotsV1");
				IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(name);
				MenusBlock.RenderCallbacks.Options.ValueMusic(0);
				MenusBlock.RenderCallbacks.Options.ValueYaxis(0);
				MenusBlock.RenderCallbacks.Options.ValueLookSensitivity(128);
				MenusBlock.CursorOption.ReFetchValues();
			});
		}
	}

	/// <summary>
	/// PLAY, OFFLINE TRAINING, level 0 with 7 bots: the bots fight until kills are counted; with
	/// the match clock moved to its end the match ends in GAME OVER, the kills kept.
	/// </summary>
	[Fact]
	public void ABotMatchEndsInGameOverWithKillsCounted()
	{
		Choose("BUTTONmainPlay", "BUTTONplayTraining");
		Pick(ScreenChoice.ChooseLevel, 0);
		Pick(ScreenChoice.ChooseBots, 6);
		Assert.True(game.RunUntil(() => Updates.CurrentLevelIndex == 0 && !LevelData.Loading && LoadScreen.Finished, 1500));
		Assert.Equal(7, Bot.Count);
		Func<int> kills = () => Player.Instances.Sum(p => p.NetPlayer.Kills);
		Assert.True(game.RunUntil(() => kills() > 0, 3000));
		Assert.False(MenusBlock.IsWatchingBotResults);
		game.On(() => Updates.Time.ResetStartTime(5 * 60));
		Assert.True(game.RunUntil(() => MenusBlock.IsWatchingBotResults, 30));
		Assert.True(kills() > 0);
	}

	/// <summary>
	/// FREE-ROAM on level 0: the mortar fired with the fire key at the ground removes blocks, and
	/// the chunk they were in is rebuilt and drawn.
	/// </summary>
	[Fact]
	public void AMortarShotRemovesBlocksAndRebuildsTheirChunk()
	{
		Choose("BUTTONmainPlay", "BUTTONplayFreeRoam");
		Pick(ScreenChoice.ChooseLevel, 0);
		Assert.True(game.RunUntil(() => Updates.CurrentLevelIndex == 0 && !LevelData.Loading && LoadScreen.Finished, 1500));
		if (GUI.Menus.Enabled)
			game.Menus(Keys.Space);
		Player me = Player.LocalPlayer;
		Assert.True(game.RunUntil(() => !GUI.Menus.Enabled && !me.Movement.Dead && Movement.RobotSpawnCamRatio >= 0.9f, 300));
		game.Hold(40, Keys.Down);
		Func<int> solid = () => game.On(() => { int n = 0; var l = LevelData.Current; for (int x = 0; x < l.Size.X; x++) for (int y = 0; y < l.Size.Y; y++) for (int z = 0; z < l.Size.Z; z++) if (l.IsSolid(x, y, z)) n++; return n; });
		int before = solid();
		Assert.Equal(Gun.Type.Mortar, me.gun.type);
		var meshes = LevelData.Current.Chunks.Cast<Chunk>().ToDictionary(c => c, c => c.VBIs);
		game.Hold(2, Keys.E);
		Assert.True(game.RunUntil(() => LevelData.RecentExplosions.Count > 0, 300));
		Vector4 blast = LevelData.RecentExplosions.Data[0];
		Point3D id = Chunk.ChunkID(Point3D.FromVector3(new Vector3(blast.X, blast.Y, blast.Z)));
		Chunk chunk = LevelData.Current.Chunks[id.X, id.Y, id.Z];
		Func<int> drawn = () => Math.Max(chunk.LastDrawnOnFrameNoOverflow, chunk.LastDrawnOnFrameOverflow);
		int rebuiltDrawn = int.MaxValue;
		Assert.True(game.RunUntil(() =>
		{
			if (chunk.VBIs != meshes[chunk])
				rebuiltDrawn = Math.Min(rebuiltDrawn, drawn());
			return drawn() > rebuiltDrawn;
		}, 300));
		Assert.True(solid() < before);
	}
}
