/*
 * Runs two-player system-link scenarios in one process: the game joins or hosts through its own
 * menus while the test drives a second NetworkSession, the peer, that speaks the game's packet
 * format. Every peer call runs on the game's thread through game.On, and Until advances frames
 * while Pump drains the peer's inbox into got, sync, killer and deaths, so conditions see fresh
 * data each frame. Send writes a message ID byte, then an optional body, and sends it reliably.
 * The constructor sets a link port, turns trial off and opens the multiplayer menu; Dispose ends
 * both sessions and waits for the intro.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BlockBase;
using BlockData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;
using ID = BlockBase.NetCallbacks.MessageID;
using Net = Melradex.Networking.Utils;
using Player = BlockBase.Player;
using State = BlockBase.NetGame.StateT;

/// <summary>
/// System link for two players in one process: the game, set to paid by the test's own call,
/// plays one side through its menus and net code; the test plays the other (the peer) on a
/// stand-in session of its own, in the game's message format, on the game's thread.
/// </summary>
[Collection("Game")]
public class NetworkTests : IDisposable
{
	readonly GameFixture game;
	NetworkSession peer;
	readonly PacketReader reader = new PacketReader();
	readonly PacketWriter writer = new PacketWriter();
	// What the peer received from the game.
	readonly List<ID> got = new List<ID>();
	MovementState sync;
	int killer = -1;
	uint deaths;

	public NetworkTests(GameFixture game)
	{
		this.game = game;
		// The port is 40000 plus a multiple of 8 below 16000: a draw of 3 gives 40024, and the
		// highest is 55992.
		Environment.SetEnvironmentVariable("XNA_SYSTEMLINK_PORT", (40000 + Random.Shared.Next(2000) * 8).ToString());
		game.On(() => Guide.SimulateTrialMode = false);
		// Waits up to 1500 frames for the level to load and the load screen to fade before any
		// menu is changed.
		game.RunUntil(() => !LevelData.Loading && LevelData.ReadyForDisplay && LoadScreen.Transition <= 0, 1500);
		// Without an assigned pad index, the press-A screen is opened and Space pressed before the
		// multiplayer menu is reached.
		if (!game.Input.PadIndexFound)
		{
			game.On(() => MenusBlock.ChangeMenu(MenusBlock.IDpressA));
			game.Press(Keys.Space);
		}
		game.On(() => MenusBlock.ChangeMenu(MenusBlock.IDmultiplayer));
	}

	public void Dispose()
	{
		game.On(() =>
		{
			if (peer != null)
				peer.Dispose();
			// Ends the game's session as well as the peer's, then restores trial mode and waits
			// for the intro so the next test starts from it.
			NetGame.RequestEndSession(true);
			Guide.SimulateTrialMode = true;
			if (!Updates.IsIntro)
				LoadScreen.InitiateLoad(99);
		});
		game.RunUntil(() => Updates.IsIntro && !LevelData.Loading && !LoadScreen.Enabled, 1500);
	}

	/// <summary>
	/// The peer is pumped once per frame before the condition, so a condition on got or the decoded
	/// fields sees the latest packets.
	/// </summary>
	bool Until(Func<bool> cond, int frames) { return game.RunUntil(() => { Pump(); return cond(); }, frames); }

	void Pump()
	{
		// Until can run before the peer joins and after it leaves, when there is nothing to read.
		if (peer == null || peer.IsDisposed)
			return;
		peer.Update();
		while (peer.LocalGamers[0].IsDataAvailable)
		{
			NetworkGamer from;
			peer.LocalGamers[0].ReceiveData(reader, out from);
			// Skips packets sent by the peer's own gamer.
			if (from.IsLocal)
				continue;
			bool mg0, mg1, mg2;
			// The first byte packs the ID with three flags that NetMovementSync.Read needs to
			// parse the rest of a Sync.
			ID id = NetMovementSync.UnpackMessageID(reader.ReadByte(), out mg0, out mg1, out mg2);
			got.Add(id);
			if (id == ID.Sync || id == ID.ACKdeath)
				reader.ReadSingle(); // sender time, death time
			// For Score the two ushorts read as one little-endian uint, so kills 2 and deaths 1
			// give 0x00010002, which shifts to 1.
			if (id == ID.Sync)
				NetMovementSync.Read(reader, ref sync, mg0, mg1, mg2, Player.Instances[7], 0);
			else if (id == ID.ACKdeath)
				killer = reader.ReadByte();
			else if (id == ID.Score)
				deaths = reader.ReadUInt32() >> 16; // ushort kills, then ushort deaths
		}
	}

	void Send(ID id, Action<PacketWriter> body = null)
	{
		// The ID goes out as a plain byte cast, the first byte the game's receiver unpacks.
		writer.Write((byte)id);
		if (body != null)
			body(writer);
		peer.LocalGamers[0].SendData(writer, SendDataOptions.Reliable);
	}

	/// <summary>
	/// Reads the peer's view of a session property, so when the game hosts it shows what the game
	/// published.
	/// </summary>
	int? Prop(int index) { return peer.SessionProperties[index]; }

	/// <summary>
	/// With two gamers, this is the game's Player object for the peer.
	/// </summary>
	static Player Remote { get { return (Player)Net.AllGamers.First(g => !g.IsLocal).Tag; } }

	/// <summary>Moves the menu cursor down to the button (MenusBlock's field name), then presses A.</summary>
	void Choose(string name)
	{
		game.Select(name, Keys.Down);
		PressA();
	}

	void PressA()
	{
		// Ten frames pass before Space, so the press lands after the previous cursor move or menu
		// change.
		game.Frames(10);
		game.Press(Keys.Space);
	}

	void HostPeer(int protocolVersion)
	{
		game.On(() =>
		{
			// The peer hosts with state PreGame and the given protocol version, and Update
			// publishes the session before the game searches.
			peer = NetworkSession.Create(NetworkSessionType.SystemLink, 1, Player.MaxPlayers);
			peer.SessionProperties[NetGame.IndexState] = (int)State.PreGame;
			peer.SessionProperties[NetGame.IndexSubVersion] = NetCallbacks.SubVersionProperty + protocolVersion;
			peer.SessionProperties[NetGame.IndexProtocolVersion] = protocolVersion;
			peer.Update();
		});
		Choose("BUTTONmultiFindSystemLink");
		Assert.True(Until(() => !MenusBlock.IsLoadingMultiplayer, 300), "search");
		Assert.Equal(MenusBlock.IDchooseSession, game.Menu);
		// Exactly one session must be listed; PressA then joins it.
		Assert.Equal(1, game.On(() => Net.AvailableSessions.Count));
		PressA();
	}

	[Fact]
	public void AHostedMatchRunsWithAPeerFromGameSettingsToPostGameThenThePeerLeaves()
	{
		Choose("BUTTONmultiCreateSystemLink");
		Assert.True(Until(() => MenusBlock.IsChoosingGameSettings && Net.IsHost, 300), "GAME SETTINGS as host");

		// The peer joins the game's session, found as the only system-link session, then asks for
		// custom settings with an all-zero payload.
		game.On(() => peer = NetworkSession.Join(NetworkSession.Find(NetworkSessionType.SystemLink, 1, null).Single()));
		game.On(() => Send(ID.CustomSettingQuery, w => w.Write(new byte[Tank.RobotAllColors.Length + 1])));
		// Joined means two gamers, the host still in PreGame and the game's answer received.
		Assert.True(Until(() => Net.AllGamers.Count == 2 && Prop(NetGame.IndexState) == (int)State.PreGame && got.Contains(ID.CustomSettingAnswer), 100), "joined");

		Choose("BUTTONmultiGameSettingsLevel");
		game.Frames(10);
		// One step down from the opening level, so the chosen level is read back from the chooser.
		game.Press(Keys.Down);
		PressA();
		int level = game.On(() => ScreenChoice.ChooseLevel.Selection);
		Choose("BUTTONmultiGameSettingsDuration");
		PressA(); // the cursor opens on 6 minutes
		Choose("BUTTONmultiLaunchNetworkGame");
		Assert.True(Until(() => Prop(NetGame.IndexState) == (int)State.Loading, 100), "GO");
		// The duration index 1 corresponds to the cursor's opening entry.
		Assert.Equal(new int?[] { level, 1 }, new[] { Prop(NetGame.IndexLevel), Prop(NetGame.IndexDurationIndex) });

		// The peer reports its level loaded, as the game does, until the host starts the match.
		Assert.True(Until(() =>
		{
			// LevelLoaded is sent every frame while the host is still Loading, and stops once it
			// moves on.
			if (Prop(NetGame.IndexState) == (int)State.Loading)
				Send(ID.LevelLoaded, w => w.Write(0f));
			return got.Contains(ID.StartGame) && Prop(NetGame.IndexState) == (int)State.Playing && !Player.LocalPlayer.NetPlayer.IsSpectator;
		}, 1500), "Playing");
		Assert.True(Until(() => MenusBlock.IsChoosingLoadout && Melradex.GUI.Menus.Enabled && LoadScreen.Transition <= 0, 300), "LOADOUT");
		PressA();

		// Movement both ways: the peer hovers 30 above the middle of the level.
		Vector3 top = game.On(() => new Vector3(LevelData.Current.Size.X, LevelData.Current.Size.Y * 2 + 60, LevelData.Current.Size.Z) / 2);
		// The peer sends Sync every frame until the remote player sits within 1 unit of top and
		// the decoded Sync is within 1 unit of the local player.
		Assert.True(Until(() =>
		{
			Send(ID.Sync, w =>
			{
				// Position (3 ushort: middle, top, middle), heading (+X), then turret, cannon,
				// velocity and input all zero, and the alive bit.
				w.Write((float)Updates.Time.CurrentTime);
				w.Write(new byte[] { 255, 127, 255, 255, 255, 127, 255, 128 });
				w.Write(new byte[18]);
				w.Write((byte)128);
			});
			return Vector3.Distance(Remote.Movement.StateSimulation.position, top) < 1
				&& Vector3.Distance(sync.position, Player.LocalPlayer.Movement.StateSimulation.position) < 1;
		}, 100), "Sync");

		// The peer's shotgun and builder shots start at the time they were sent.
		float sent = game.On(() => (float)Updates.Time.CurrentTime - 0.1f);
		// Target of the builder shot, 2.5 in from the low X and Z edges and below the top.
		Vector3 corner = game.On(() => new Vector3(2.5f, LevelData.Current.Size.Y - 2.5f, 2.5f));
		game.On(() =>
		{
			Send(ID.ProjectileShotgun, w => { w.Write(top); w.Write(Vector3.Up); w.Write(sent); });
			Send(ID.ProjectileBuilder, w => { w.Write(top); w.Write(corner); w.Write(sent); });
		});
		// Reads the private vertex array by reflection, keeps the first VertexCount entries of one
		// type and returns their start times.
		Func<SpecialBlocks.Vertex.Type, float[]> starts = type => ((SpecialBlocks.Vertex[])typeof(SpecialBlocks).GetField("VertexDataArray", GameFixture.Any).GetValue(null))
			.Take(SpecialBlocks.VertexCount).Where(v => v.UnpackType == (int)type).Select(v => v.StartTime).ToArray();
		Assert.True(Until(() => starts(SpecialBlocks.Vertex.Type.ShotgunProjectile).Length > 0 && starts(SpecialBlocks.Vertex.Type.BuilderProjectile).Length > 0, 30), "the peer's shotgun and builder");
		// Each shotgun and builder vertex must start at sent, 0.1 s before the send, not when it
		// arrived.
		Assert.All(game.On(() => starts(SpecialBlocks.Vertex.Type.ShotgunProjectile).Concat(starts(SpecialBlocks.Vertex.Type.BuilderProjectile)).ToArray()), start => Assert.Equal(sent, start));

		// The game's mortar shot reaches the peer; the peer's shot kills the game's player, whose
		// ACKdeath names the peer; the scores cross both ways.
		game.Hold(3, Keys.E);
		// Holding E for three frames fires the game's mortar, which must reach the peer.
		Assert.True(Until(() => got.Contains(ID.ProjectileCannon), 30), "the game's shot");
		game.On(() => Send(ID.ProjectileCannon, w =>
		{
			// The peer's shot starts 6 units along +X from the local player's collision sphere and
			// flies back along -X into it.
			Vector3 at = Tank.CollSpherePosOf(ref Player.LocalPlayer.Movement.StateDisplay);
			w.Write(at + 6 * Vector3.UnitX);
			w.Write(-Vector3.UnitX);
			w.Write((float)Updates.Time.CurrentTime);
		}));
		// The game's ACKdeath must name the peer's gamer Id and its score must show one death.
		Assert.True(Until(() => killer == peer.LocalGamers[0].Id && deaths == 1, 100), "ACKdeath, score");
		game.On(() => Send(ID.Score, w => { w.Write((ushort)1); w.Write((ushort)0); }));
		Assert.True(Until(() => Remote.NetPlayer.Kills == 1 && Player.LocalPlayer.NetPlayer.Deaths == 1, 30), "peer's score");

		// Moves the clock ahead by the seconds left, so the match runs out and the host goes to
		// PostGame.
		game.On(() => Updates.Time.AdjustForBigDifference((float)Updates.Time.CurrentTime + NetGame.ComputeSecondsRemaining, 0));
		Assert.True(Until(() => Prop(NetGame.IndexState) == (int)State.PostGame && MenusBlock.IsWatchingPostGameResults, 100), "PostGame");

		// The tag is taken before the peer is disposed, in the form the notice is compared in.
		string tag = Melradex.Utils.SafeNetName(peer.LocalGamers[0].Gamertag);
		game.On(() => peer.Dispose());
		Assert.True(Until(() => Net.AllGamers.Count == 1 && LeftTag() == tag, 100), "LEFT");
	}

	static string LeftTag()
	{
		object notice = typeof(NetNotifications).GetField("mostRecentEvent", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		// Returns null unless the most recent notification's type is Left.
		return notice.GetType().GetField("type").GetValue(notice).ToString() == "Left" ? (string)notice.GetType().GetField("LeavingGamerTag").GetValue(notice) : null;
	}

	[Fact]
	public void TheGameJoinsAHostFromTheSessionListPlaysAndGetsNetworkErrorWhenTheHostLeaves()
	{
		HostPeer(0);
		// A matching protocol lets the game join as a client, which then queries the host's custom
		// settings.
		Assert.True(Until(() => MenusBlock.IsChoosingGameSettings && Net.SessionOK && !Net.IsHost && got.Contains(ID.CustomSettingQuery), 300), "WAIT FOR HOST");

		// The peer, as host, moves to Loading; the game loads that level and reports LevelLoaded.
		game.On(() => peer.SessionProperties[NetGame.IndexState] = (int)State.Loading);
		Assert.True(Until(() => got.Contains(ID.LevelLoaded), 1500), "loaded the host's level");
		game.On(() =>
		{
			// StartGame is sent before the state changes to Playing.
			Send(ID.StartGame);
			peer.SessionProperties[NetGame.IndexState] = (int)State.Playing;
		});
		Assert.True(Until(() => NetGame.State == State.Playing && !Player.LocalPlayer.NetPlayer.IsSpectator && got.Contains(ID.Sync), 100), "Playing");

		// The host leaving mid-match must put the game on the network error screen.
		game.On(() => peer.Dispose());
		Assert.True(Until(() => MenusBlock.IsErrorMultiplayer, 100), "NETWORK ERROR");
	}

	[Fact]
	public void AHostOfANewerProtocolRefusesTheJoinAndTellsOfANewerVersion()
	{
		HostPeer(1);
		// Back to the list without a session; the host's sub-version 51 tells of a newer version.
		Assert.True(Until(() => !MenusBlock.IsLoadingMultiplayer, 100));
		Assert.Equal(MenusBlock.IDchooseSession, game.Menu);
		// The game holds no session, has flagged a newer version elsewhere, and never joined the
		// peer's session.
		Assert.True(game.On(() => !Net.SessionOK && NetCallbacks.NewerVersionFoundInOtherSessions && peer.AllGamers.Count == 1));
	}
}
