using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using BlockBase;
using BlockData;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

// The game's state is static: test collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>
/// The game, started once per test process as Program.Main builds it, on a thread of its own that
/// owns the window and GL context. Each frame is the DesktopGL loop's: window events, Tick,
/// the GPU calls queued by workers. The tests' keys go through the game's own input class.
/// Every wait is bounded.
/// </summary>
public class GameFixture : IDisposable
{
	public const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
	static readonly Assembly MonoGame = typeof(Game).Assembly;
	static readonly TimeSpan CallLimit = TimeSpan.FromSeconds(240);

	/// <summary>The game's input, reading the keys the tests hold.</summary>
	public class KeyInput : BlockBase.Input
	{
		public Keys[] Down = new Keys[0];
		protected override KeyboardState ReadKeyboard() { return new KeyboardState(Down); }
		protected override GamePadState ReadPad(PlayerIndex index) { return new GamePadState(); }
	}

	public BlockBaseGame Game;
	public KeyInput Input;
	/// <summary>The level shown once the start is over.</summary>
	public int StartLevel;
	readonly BlockingCollection<Action> calls = new BlockingCollection<Action>();
	Action pollWindow, disposeContexts;

	public GameFixture()
	{
		new Thread(() => { foreach (Action a in calls.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "Game" }.Start();
		On(() =>
		{
			// MonoGame's GPU-call queue takes the first thread to touch it as its UI thread.
			MonoGame.GetType("Microsoft.Xna.Framework.Threading").GetField("_mainThreadId", Any).SetValue(null, Environment.CurrentManagedThreadId);
			Game = new BlockBaseGame(new string[0]);
			Game.IsFixedTimeStep = false;
			object platform = typeof(Game).GetField("Platform", Any).GetValue(Game);
			pollWindow = (Action)Delegate.CreateDelegate(typeof(Action), platform, "SdlRunLoop");
			disposeContexts = (Action)Delegate.CreateDelegate(typeof(Action), typeof(GraphicsDevice).GetMethod("DisposeContexts", Any));
			((Delegate)MonoGame.GetType("Sdl+Window").GetField("Show").GetValue(null)).DynamicInvoke(Game.Window.Handle);
			// Initialize, BeginRun (the content loader) and a first frame; later frames call only
			// Tick, since RunOneFrame would run BeginRun again.
			Game.RunOneFrame();
		});
		Assert.True(RunUntil(() => MelradexGame.ContentLoadFinished, 3000), "content load");
		On(() => Input = new KeyInput());
		Assert.True(RunUntil(() => GUI.Menus != null && MelradexGame.SplashAlmostFinished && LevelData.ReadyForDisplay && !LevelData.Loading && LoadScreen.Finished, 3000), "menus and first level");
		StartLevel = Updates.CurrentLevelIndex;
	}

	/// <summary>Runs code on the game's thread between frames.</summary>
	public T On<T>(Func<T> f)
	{
		T result = default(T);
		Exception error = null;
		using (var done = new ManualResetEventSlim())
		{
			calls.Add(() => { try { result = f(); } catch (Exception e) { error = e; } done.Set(); });
			if (!done.Wait(CallLimit))
				throw new TimeoutException("the game thread did not answer");
		}
		if (error != null)
			throw new Exception("on the game thread", error);
		return result;
	}

	public void On(Action a) { On(() => { a(); return 0; }); }

	void Frame()
	{
		pollWindow();
		Game.Tick();
		MelradexGame.RunQueuedGpuCalls();
		disposeContexts();
	}

	/// <summary>Runs frames until cond holds (checked before each), at most maxFrames; true if it held.</summary>
	public bool RunUntil(Func<bool> cond, int maxFrames)
	{
		return On(() =>
		{
			for (int i = 0; i < maxFrames; i++, Frame())
				if (cond())
					return true;
			return cond();
		});
	}

	public void Frames(int n) { RunUntil(() => false, n); }

	/// <summary>Holds the keys down for a number of frames, then releases them for one.</summary>
	public void Hold(int frames, params Keys[] keys)
	{
		On(() => Input.Down = keys);
		Frames(frames);
		On(() => Input.Down = new Keys[0]);
		Frames(1);
	}

	public void Press(Keys key) { Hold(1, key); }

	/// <summary>Presses each key in turn as a player would in the menus, giving each move time to settle.</summary>
	public void Menus(params Keys[] keys)
	{
		foreach (Keys key in keys)
		{
			Press(key);
			Frames(12);
		}
	}

	/// <summary>True when the current menu's selection is the button of that MenusBlock field (BUTTONmainQuit...).</summary>
	public static bool Selected(string button)
	{
		return MenusBlock.CurrentMenu.IsSelectionID((int)typeof(MenusBlock).GetField(button, Any).GetValue(null));
	}

	/// <summary>Moves the menu's selection with the key until the button is chosen; false if it never is.</summary>
	public bool Select(string button, Keys key = Keys.S)
	{
		for (int i = 0; i < 10 && !Selected(button); i++)
			Menus(key);
		return Selected(button);
	}

	/// <summary>The ID of the menu shown (MenusBlock.IDmain...).</summary>
	public int Menu { get { return (int)typeof(MenusBlock).GetField("currentMenuIndex", Any).GetValue(null); } }

	/// <summary>The back buffer's pixels as drawn by one more frame.</summary>
	public Color[] Pixels()
	{
		return On(() =>
		{
			Frame();
			var pixels = new Color[Game.GraphicsDevice.PresentationParameters.BackBufferWidth * Game.GraphicsDevice.PresentationParameters.BackBufferHeight];
			Game.GraphicsDevice.GetBackBufferData(pixels);
			return pixels;
		});
	}

	public void Dispose()
	{
		calls.CompleteAdding();
	}
}
