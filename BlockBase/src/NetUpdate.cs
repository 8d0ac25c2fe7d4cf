/*
 * Drives the networked session's state machine once per frame and estimates upload bandwidth.
 * UpdateGameState first syncs the host-advertised properties and voice muting. It then runs
 * first-frame work if NetGame.State changed since the last call, and applies the transition rules
 * for the current state. Finally it stores the state in NetGame.PreviousState so the next call can
 * detect a change. The upload estimate from ComputeMaxUpRateWithoutVoice limits how many remote
 * gamers may still be sent voice.
 */
using System;
using Melradex;
using Utils = Melradex.Networking.Utils;
using Melradex.Networking;
using Melradex.Data;
using Melradex.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using MelradexDataTypes;
using BlockData;
namespace BlockBase
{
	public class NetUpdate
	{
		/// <summary>
		/// Per-message sizes used only by the upload-rate estimate below; the existing comment
		/// there counts the hit payload in bytes, so results are in bytes per second.
		/// </summary>
		const int headerSize = 50;
		const int syncSize = 36;
		const int mgSize = 24;
		const int projectileSize = 29;
		
		public const int MaxFBP = 6;
		const int MaxUpRateWithVoice = 6000;
		const int voiceUpRate = 500;
		/// <summary>
		/// Caps the upload rate by session size: 6 players give 5000, 7 or 8 give 4500, and any
		/// other count falls back to MaxUpRateWithVoice (6000).
		/// </summary>
		public static int MaxUpRate(int totalPlayerCount)
		{
			switch (totalPlayerCount)
			{
			case 6:
				return 5000;
			case 7:
			case 8:
				return 4500;
			default:
				return MaxUpRateWithVoice;
			}
		}
		public static int ComputeMaxUpRateWithoutVoice(int frameBetweenPacketsValue)
		{
			// Treats every gamer in the session except one (the local gamer) as a remote receiver.
			return ComputeMaxUpRateWithoutVoice(frameBetweenPacketsValue, Utils.AllGamers.Count - 1);
		}
		/// <summary>
		/// Returns the larger of two estimates: sync traffic, and rocket traffic plus hits. Example
		/// with frameBetweenPacketsValue 2 and 3 remote players: packetPerSec is 30 / 2 = 15. Sync
		/// is 110 * 3 * 15 = 4950. Rockets are 86 * 3 * 15 = 3870, plus 79 * 3 * 2 = 474 (1 / 0.35
		/// truncates to 2), giving 4344. The result is 4950. Integer division means values above 30
		/// give zero packets per second, and 0 cannot be passed.
		/// </summary>
		public static int ComputeMaxUpRateWithoutVoice(int frameBetweenPacketsValue, int remotePlayerCount)
		{
			int packetPerSec = 30 / frameBetweenPacketsValue;
			
			int syncUpRate = (headerSize + syncSize + mgSize) * remotePlayerCount * packetPerSec;

			// Hit : int byte byte byte (7 bytes)
			int rockets = (headerSize + projectileSize + 7) * remotePlayerCount * packetPerSec + (headerSize + projectileSize) * remotePlayerCount * (int) (1 / Math.Min(0.35f, 0.5f));
			return Math.Max(syncUpRate, rockets);
		}
		/// <summary>
		/// True once more than 150 frames have passed since the PostGame state was entered;
		/// FirstFrameInThisState records that frame.
		/// </summary>
		public static bool BeenWatchingResultsForAFewSeconds {get{return MelradexGame.CurrentFrame - FirstFrameInPostGame > 150;}}
		public static void UpdateGameState()
		{
			var currentState = NetGame.State;
			var localGamer = Player.LocalPlayer.NetPlayer.NetGamer;
			
			// Later steps use the local gamer's host flag, and SyncProperties dereferences it, so
			// nothing runs without a session state and a local gamer.
			if (currentState == NetGame.StateT.None || localGamer == null)
				return;

			SyncProperties (currentState);

			if (currentState != NetGame.PreviousState)
				FirstFrameInThisState (currentState);
			
			// Outside active play, each in-session player's profile picture and avatar are
			// requested once. RemoteInfoRequested stops a player from being asked again on later
			// frames.
			if (currentState != NetGame.StateT.Playing)
			foreach(Player rp in Player.Instances)
				if (rp.NetPlayer.IsInSession && rp.NetPlayer.NetGamer != null && !rp.NetPlayer.RemoteInfoRequested)
			{
				if (!rp.NetPlayer.RemotePictureReceived)
    				rp.NetPlayer.NetGamer.BeginGetProfile(rp.NetPlayer.BuildPictureCB, null);
				
				rp.Avatar.BuildAvatarAsyncObject = AvatarDescription.BeginGetFromGamer(rp.NetPlayer.NetGamer, rp.Avatar.BuildAvatarCB, new object());
				rp.NetPlayer.RemoteInfoRequested = true;
			}

			switch (currentState)
			{
			case NetGame.StateT.PreGame:
				
				if (!MenusBlock.IsChoosingGameSettings)
					MenusBlock.ChangeToGameSettings ();
				
				break;
			case NetGame.StateT.Loading:

				// Only the host decides when loading ends. The loop stops at the first in-session
				// player who has not loaded, so loading stays false only if every in-session
				// player has loaded. The host then tells everyone to start and switches to
				// Playing.
				if (localGamer.IsHost)
				{
					bool loading = false;
					foreach (Player play in Player.Instances)
					{
						loading = play.NetPlayer.IsInSession && !play.NetPlayer.HasLoadedLevel;
						if (loading)
							break;
					}
					
					if (!loading)
					{
						NetSend.Send(NetCallbacks.MessageID.StartGame);						
						NetGame.State = NetGame.StateT.Playing;
					}
				}
				
				break;
			case NetGame.StateT.HostIsAlone:
				
				if (localGamer.IsHost && Utils.AllGamers.Count > 1)
					NetGame.State = NetGame.StateT.PreGame;
				
				// Workaround for a PS3 crash
				if (Player.LocalPlayer.NetPlayer.IsSpectator && !Player.LocalPlayer.NetPlayer.HasLoadedLevel && !LoadScreen.Enabled && !LevelData.Loading)
					Player.LocalPlayer.NetPlayer.HasLoadedLevel = true;
				
				break;
			case NetGame.StateT.Playing:
				
				// Workaround for a PS3 crash
				if (Player.LocalPlayer.NetPlayer.IsSpectator && !Player.LocalPlayer.NetPlayer.HasLoadedLevel && !LoadScreen.Enabled && !LevelData.Loading)
					Player.LocalPlayer.NetPlayer.HasLoadedLevel = true;
				
				// Both checks run in turn. If the host is alone and time has also run out, the
				// second assignment wins and the state becomes PostGame.
				if (localGamer.IsHost && Utils.AllGamers.Count <= 1)
					NetGame.State = NetGame.StateT.HostIsAlone;
				if (localGamer.IsHost && NetGame.ComputeSecondsRemaining <= 0)
					NetGame.State = NetGame.StateT.PostGame;
				
				break;
			case NetGame.StateT.PostGame:
				
				// We allow the player to switch state thus not always forcing beeing on the score board.
				if (!MenusBlock.IsWatchingPostGameResults)
					MenusBlock.ChangeToPostGameResults ();
				
				break;
			}

			// Recorded last so that the next call sees whether the state changed during this
			// frame, including changes made by the switch above.
			NetGame.PreviousState = currentState;
		}
		/// <summary>
		/// Entering Playing straight from Loading does not reload, because Loading already started
		/// the load. Entering Playing from any other state loads the level first.
		/// </summary>
		static void FirstFrameInThisState(NetGame.StateT CurrentState)
		{
			switch (CurrentState)
			{
			case NetGame.StateT.Playing:
			
				if (NetGame.PreviousState != NetGame.StateT.Loading)
					LoadLevel (CurrentState);
				break;
			case NetGame.StateT.Loading:
			
				LoadLevel (CurrentState);
			break;
			case NetGame.StateT.PostGame:
				FirstFrameInPostGame = MelradexGame.CurrentFrame;
			break;
			}			
		}
		/// <summary>
		/// In Loading every player's loaded flag is cleared, so the host waits for all of them. In
		/// Playing only the local flag is cleared, so this gamer can report when its own load
		/// finishes.
		/// </summary>
		static void LoadLevel(NetGame.StateT CurrentState)
		{
			switch (CurrentState)
			{
			case NetGame.StateT.Loading:
				
				// Prepare for waiting for other players to be loaded
				NetPlayer.ResetHasLoadedLevel_All ();
				
				break;
			case NetGame.StateT.Playing:
					
				// Prepare to signal the host i'm loaded
				Player.LocalPlayer.NetPlayer.HasLoadedLevel = false;
				break;
			}
			
			LoadScreen.InitiateLoad (NetGame.Level);
		}
		static void SyncProperties(NetGame.StateT CurrentState)
		{
			if (Player.LocalPlayer.NetPlayer.NetGamer.IsHost)
			{
				// Only the host advertises the remaining time, rounded down by integer division;
				// for example, 57 seconds becomes 50. Outside Playing it advertises 0.
				if (CurrentState == NetGame.StateT.Playing)
				{
					// We advertise by round of 10 seconds to save network bandwidth
					int secondsRemainigMultipleOf10 = NetGame.ComputeSecondsRemaining;
					secondsRemainigMultipleOf10 /= 10;
					secondsRemainigMultipleOf10 *= 10;
 					NetGame.SecondsRemainingAdvertised = secondsRemainigMultipleOf10;
				}
				else
					NetGame.SecondsRemainingAdvertised = 0;
			}
			
			UpdateMute ();
			
			NetGame.DebugSettings.Sync ();
			
			Utils.FrameBetweenSyncPackets = NetGame.FrameBetweenPackets.Value;
		}
		/// <summary>
		/// Each frame, voice sending is re-decided for every remote gamer in
		/// TankPositionsClosestToCam_AsList, in list order. The budget starts at the non-voice
		/// upload estimate, and each unmuted gamer adds voiceUpRate (500). Example starting at
		/// 4950: the first gamer checks 5450 &lt; 6000 and is unmuted. The second checks 5950 &lt;
		/// 6000 and is unmuted. The third checks 6450, so it and everyone after it are muted. Any
		/// exception skips the rest of the list silently.
		/// </summary>
		static void UpdateMute()
		{
			try
			{
				// I mute some player voice to avoid having too many gamers not in my visibility field that are still being sent to
				// This can be a particularly bad situation for a late joiner who has more gamers in his visibility range than is possible
				// We only send as many voices as we have upload rate for (beside other data)
				
				int unMuteThreshold = ComputeMaxUpRateWithoutVoice(Utils.FrameBetweenSyncPackets);
							
				foreach (Draws.TankPositionIdDistanceToCam tp in Draws.TankPositionsClosestToCam_AsList)
				{
					NetworkGamer netGamer = Player.Instances [tp.ID].NetPlayer.NetGamer;
					
					if (netGamer == null || netGamer.IsLocal)
						continue;
					
					bool unMute = unMuteThreshold + voiceUpRate < MaxUpRateWithVoice;
					
					Utils.LocalNetworkGamer.EnableSendVoice (netGamer, unMute);
					if (unMute)
						unMuteThreshold += voiceUpRate;	
				}
			}
			catch (Exception){}
		}

		/// <summary>
		/// Frame number at which PostGame was last entered; BeenWatchingResultsForAFewSeconds reads
		/// it.
		/// </summary>
		static int FirstFrameInPostGame;
	}
}
