using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BlockBase;
using BlockData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Xunit;

// LevelData.Current, the column bytes and the builders are static: level tests share one collection
[Collection("LevelData")]
public class ContentTests
{
	static readonly string ContentDir = Path.Combine(AppContext.BaseDirectory, "Content");

	/// <summary>
	/// Each shipped level loads through LevelReader and the game's ReadLevel.ReadCB (meshing on the CPU
	/// only): every chunk ready with the baked vertices its header announces, ground above the water.
	/// </summary>
	[Theory]
	[InlineData(0)]
	[InlineData(1)]
	[InlineData(2)]
	[InlineData(99)]
	public void LevelLoads(int index)
	{
		ReadLikeTheGame();
		LevelData l = new ContentManager(new GameServiceContainer(), ContentDir).Load<LevelData>("Levels/L" + index);

		Chunk[] chunks = l.Chunks.Cast<Chunk>().ToArray();
		Assert.All(chunks, c => Assert.True(c.Ready && c.VertexCount == c.FirstReadVertexCount));
		Assert.Equal(l.InitialVertexCount, chunks.Sum(c => c.FirstReadVertexCount));
		Assert.True(l.IsSolid(l.Size.X / 2, 1, l.Size.Z / 2));
	}

	/// <summary>
	/// The game's level reading, meshing on the CPU only.
	/// </summary>
	static void ReadLikeTheGame()
	{
		VertexData.IsRuntime = false;
		ReadLevel.LoadContent();
		LevelData.ReadCallback = ReadLevel.ReadCB;
		LevelData.StartReadLevelCB = () => { };
		Chunk.LoadContentRuntime_Finalize(1);
		Block.Shading.PreCompute();
	}

	/// <summary>
	/// The game's reader thread (LevelData.ReadTask) asked for a level that is not built fails on
	/// both tries, lives on, and loads the next level asked for.
	/// </summary>
	[Fact]
	public void TheReaderLoadsTheNextLevelAfterOneThatFails()
	{
		ContentManager manager = LevelData.ContentManagerLevel;
		var readEnd = Chunk.NewChunkThreadedCB_ReadAndLaunchParallelCopy;
		using var read = new AutoResetEvent(false);
		try
		{
			ReadLikeTheGame();
			LevelData.ContentManagerLevel = new ContentManager(new GameServiceContainer(), ContentDir);
			Chunk.NewChunkThreadedCB_ReadAndLaunchParallelCopy = (input, chunk, count) => read.Set();
			new Thread(LevelData.ReadTask) { IsBackground = true }.Start();
			LevelData.Current = null;
			LevelData.Load_SetThreadedEvent(7);
			Assert.True(read.WaitOne(60000));
			Assert.Null(LevelData.Current);
			LevelData.Load_SetThreadedEvent(0);
			Assert.True(read.WaitOne(60000));
			Assert.True(LevelData.ReadyForDisplay);
		}
		finally
		{
			LevelData.ContentManagerLevel = manager;
			Chunk.NewChunkThreadedCB_ReadAndLaunchParallelCopy = readEnd;
		}
	}

	/// <summary>
	/// Every asset name in the game's and engine's files (literals under a content folder, the SFXid
	/// sounds, the offered levels, the music) is built into the output's Content folder.
	/// </summary>
	[Fact]
	public void EveryLoadedAssetIsBuilt()
	{
		string root = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(root, "BlockBase.sln")))
			root = Path.GetDirectoryName(root);
		string src = string.Concat(new[] { "BlockData", "Melradex", "BlockBase" }
			.SelectMany(d => Directory.GetFiles(Path.Combine(root, d, "src"), "*.cs", SearchOption.AllDirectories)).Select(File.ReadAllText));
		string[] built = Directory.GetFiles(ContentDir, "*.xnb", SearchOption.AllDirectories)
			.Select(f => Path.GetRelativePath(ContentDir, f).Replace('\\', '/')).ToArray();
		var names = Regex.Matches(src, "\"((?:UI|Fonts|Splash|Models|Effects|SFX|Musics|Levels)/[\\w/]*)\"").Select(m => m.Groups[1].Value)
			.Concat(Regex.Match(src, @"enum SFXid\s*\{([^}]*)\}").Groups[1].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(n => "SFX/" + n))
			.Concat(new[] { "Levels/L0", "Levels/L1", "Levels/L2", "Levels/L99", "Musics/Rock5songsSoundtrack" }).ToArray();

		Assert.Contains("UI/voxelAtlas", names);
		// A literal ending in a folder or a name start ("SFX/", "UI/LevelThumb") is completed by the code
		Assert.All(names, n => Assert.True(built.Any(b => b.StartsWith(n)), n));
	}
}
