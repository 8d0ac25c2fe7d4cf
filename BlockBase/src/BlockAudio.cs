/*
 * Loads and plays the game's sounds: one-shot effects indexed by SFXid, a chopper-engine Audio,
 * and a fixed pool of looping machine-gun instances. LoadContent fills the static arrays, so it
 * has to run before PlaySFX or Update. One-shot and looping volumes both come from
 * VolumeFromDistance, so sounds fade with camera distance and during load-screen transitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

using Melradex;

using BlockData;

namespace BlockBase
{
    public class BlockAudio
    {
		static Audio ChopperEngine;
		static SoundEffectInstance[] MachineGuns;
		static SoundEffect[] sfxNoInstances;

        /// <summary>
        /// Each value is both an index into sfxNoInstances and an asset name under "SFX/". Values
        /// must stay contiguous from FireRocket, because the loading loop stops at the first
        /// undefined value.
        /// </summary>
        public enum SFXid
        {
            FireRocket,
            ExplosionRocket,
            ExplosionTank,
            Kaching,
            Shotgun,
            Laser,
        };

		const int EnginesCountForMG = 4;

		public static void LoadContent()
		{
			List<SoundEffect> soundFX = new List<SoundEffect>();
			// Walks upward from FireRocket until Enum.IsDefined fails, so list position k holds
			// the effect whose (int)id is k.
			for(BlockAudio.SFXid id = BlockAudio.SFXid.FireRocket; Enum.IsDefined(typeof(BlockAudio.SFXid), id); ++id)
			{
				var sfx = MelradexGame.ContentManager.Load<SoundEffect>("SFX/" + id.ToString());
				soundFX.Add(sfx);
			}
			
			sfxNoInstances = soundFX.ToArray();
			
			ChopperEngine = new Audio(3, "SFX/chopper0", 0.05f);
			
			SoundEffect sfxMG = MelradexGame.ContentManager.Load<SoundEffect>("SFX/FireMG");
			
			// These instances are started once, looped and silent. Update then only changes their
			// volume and never starts or stops them.
			MachineGuns = new SoundEffectInstance[EnginesCountForMG];
			for(int k = 0; k < MachineGuns.Length; ++k)
			{
				MachineGuns[k] = sfxMG.CreateInstance();
				MachineGuns[k].IsLooped = true;
				MachineGuns[k].Volume = 0;
				MachineGuns[k].Play();
			}
		}
        
        public static void PlaySFX(SFXid sfx, Vector3 position)
        {
            PlaySFX(sfx, Vector3.Distance(position, MelradexGame.Instance.Camera.Pos));
        }

        public static void PlaySFX(SFXid sfx, Player player)
        {
            // Tank explosions are treated as closer, so they carry farther. For example, 30 units
            // counts as 9.
            PlaySFX(sfx, player.Movement.DistanceToCam * (sfx == SFXid.ExplosionTank ? 0.3f : 1));
        }
		
        private static void PlaySFX(SFXid sfx, float distanceToCam)
        {
            float volume = VolumeFromDistance(distanceToCam);
			
			// A zero volume means the sound is not played at all.
			if(volume > 0)
                sfxNoInstances[(int)sfx].Play(volume, 0, 0);
        }

		public static void Reset_Serial()
		{
			return;
		}

        public static void Update()
        {
			// Engine loop i follows the i-th tank closest to the camera, for at most 8 tanks.
			for(int i = 0; i < ChopperEngine.engineStates.Length && i < 8; ++i)
			{
				float dist = Draws.TankPositionsClosestToCam_AsList[i].PositionAndDistanceToCam.W;
				
				ChopperEngine.engineStates[i].Volume = VolumeFromDistance(dist, false);
			}
			
			for(int i = 0; i < Math.Min(8, EnginesCountForMG); ++i)
			{
				var vec = Draws.TankPositionsClosestToCam_AsList[i];
				int id = vec.ID;
				float dist = vec.PositionAndDistanceToCam.W;
				float volume = 0;

                // GUNFIRE

				bool localFire = Player.Instances[id].IsTheLocalPlayer && (MelradexGame.CurrentFrame - Movement.LastFrameLocalPlayerWasHitByNonLethalProj < 5);
				// A networked remote player counts as firing if its last remote machine-gun shot
				// was within 0.35 s. Any other player uses the gun's own firing flag.
				bool remoteFire = NetGame.IsNetworkGame && !Player.Instances[id].IsTheLocalPlayer && Player.Instances[id].NetPlayer.Enabled
									? Math.Abs(Player.Instances[id].NetPlayer.LastTimeFiringRemoteMG - Updates.Time.CurrentTime) < 0.35f
									: (Player.Instances[id].gun.IsFiringMachineGun);
				// When gameplay is not updating, the volume stays 0, so the loop goes silent.
				if(MelradexGame.UpdateGameplay)
				if(localFire || remoteFire)
				{
					volume = VolumeFromDistance(dist);
				}

                MachineGuns[i].Volume = volume;
			}
        }
		
		static float VolumeFromDistance(float distanceToCam)
		{
			return VolumeFromDistance(distanceToCam, false);
		}

		// No remote sounds during intro, for example
		static float VolumeFromDistance(float distanceToCam, bool skipSFXonIntro)
		{
			if(skipSFXonIntro && Updates.IsIntro)
				return 0;
			
			// Before clampRatio, the linear term is 1 at 3.33 units and 0 at 36.67 units. For
			// example, 20 units gives 0.5. The result is then scaled down by the load-screen
			// transition.
			return Utils.clampRatio(1 - (distanceToCam - 3.3333333f) / 33.3333333f) * (1 - LoadScreen.Transition);
		}
    }
}
