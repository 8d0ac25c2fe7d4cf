using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Melradex;

namespace Melradex.Audio
{
    /// <summary>
    /// The music. The XACT wave and sound banks are replaced by one SoundEffect asset,
    /// folder/bank, played in a loop; the cue name is not needed.
    /// </summary>
    public static class SongsXACT
    {
        static SoundEffectInstance music;

        public static bool Muted { get; set; }

        /// <param name="flag">Accepted and ignored.</param>
        public static void LoadContent(string folder, string bank, string cue, bool flag)
        {
            music = MelradexGame.ContentManager.Load<SoundEffect>(folder + "/" + bank).CreateInstance();
            music.IsLooped = true;
            music.Volume = 0;
            music.Play();
        }

        /// <summary>Fades the music in (from the start) or out over 20 frames, following Muted.</summary>
        public static void Update()
        {
            if (music != null)
                music.Volume = MathHelper.Clamp(music.Volume + (Muted ? -0.05f : 0.05f), 0, 1);
        }
    }
}

/// <summary>
/// A pool of looping engine sounds, all playing from the start; the game sets each one's volume
/// every frame, scaled by the pool's volume.
/// </summary>
public class Audio
{
    public class EngineState
    {
        readonly SoundEffectInstance sound;
        readonly float poolVolume;

        public EngineState(SoundEffect effect, float poolVolume)
        {
            this.poolVolume = poolVolume;
            sound = effect.CreateInstance();
            sound.IsLooped = true;
            sound.Volume = 0;
            sound.Play();
        }

        public float Volume
        {
            set { sound.Volume = MathHelper.Clamp(value * poolVolume, 0, 1); }
        }
    }

    public readonly EngineState[] engineStates;

    public Audio(int count, string soundEffectAsset, float volume)
    {
        SoundEffect effect = MelradexGame.ContentManager.Load<SoundEffect>(soundEffectAsset);
        engineStates = new EngineState[count];
        for (int i = 0; i < count; i++)
            engineStates[i] = new EngineState(effect, volume);
    }
}
