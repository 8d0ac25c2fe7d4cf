/*
 * Samples an avatar animation preset once per game frame when constructed and stores each frame's
 * bone transforms, and optionally its expression, so playback is an array lookup by frame number
 * modulo the frame count. The frame count is the animation length divided by the game's target
 * frame step. The private special mode fixes the length at one second and sweeps the sampled
 * position along a small sine around a fixed time, so the stored frames loop. BoneInRange sorts
 * bone indices into the SpacialRange groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Melradex;

namespace BlockBase
{
    public class AvatarAnimationPrecomputed
    {
        private readonly SpacialRange spacialRange;
        public readonly int NbFrames;
        private readonly List<Matrix>[] transformsIndexedOnFrame;
        private readonly AvatarExpression[] expressionsIndexedOnFrame;
        /// <summary>
        /// Wraps with %, so frames past the end loop to the start; timeInFrames must be
        /// non-negative, because C# % keeps the sign of a negative operand and the index would drop
        /// below zero.
        /// </summary>
        public Matrix BoneTransform(int timeInFrames, int boneIndex) { return transformsIndexedOnFrame[timeInFrames % NbFrames][boneIndex]; }
        /// <summary>
        /// Valid only for instances built with computeExpressions true; otherwise this array was
        /// never allocated.
        /// </summary>
        public AvatarExpression Expression(int timeInFrames) { return expressionsIndexedOnFrame[timeInFrames % NbFrames]; }

        /// <summary>
        /// Each get builds a new instance and samples every frame again.
        /// </summary>
        public static AvatarAnimationPrecomputed ArmsBentDoingThingsWithHands
        {
            get
            {
                return new AvatarAnimationPrecomputed(AvatarAnimationPreset.Clap, false, SpacialRange.OnlyArms, Special.ArmsBentDoingThingsWithHands);
            }
        }

        public AvatarAnimationPrecomputed(AvatarAnimationPreset preset, bool computeExpressions, SpacialRange spacialRange)
            : this(preset, computeExpressions, spacialRange, Special.None)
        {
        }

        private AvatarAnimationPrecomputed(AvatarAnimationPreset preset, bool computeExpressions, SpacialRange spacialRange, Special special)
        {
            this.spacialRange = spacialRange;

            AvatarAnimation instance = new AvatarAnimation(preset);
            double lengthSeconds = 0;
            switch (special)
            {
                case Special.None:
                    lengthSeconds = instance.Length.TotalSeconds;
                    break;
                case Special.ArmsBentDoingThingsWithHands:
                    lengthSeconds = 1;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // The result is truncated: for example, 2 s at a 1/60 s target step gives 120 frames.
            // A length under one step gives 0, and the % in the lookups then throws
            // DivideByZeroException.
            NbFrames = (int)(lengthSeconds / MelradexGame.Instance.TargetElapsedTime.TotalSeconds);
            transformsIndexedOnFrame = new List<Matrix>[NbFrames];
            if (computeExpressions) { expressionsIndexedOnFrame = new AvatarExpression[NbFrames]; }

            for (int frame = 0; frame < NbFrames; frame++)
            {
                instance.CurrentPosition = Position(frame, NbFrames, lengthSeconds, special);
                if (computeExpressions) { expressionsIndexedOnFrame[frame] = instance.Expression; }
                // ToList takes a snapshot, so each frame owns its own list of Matrix values.
                transformsIndexedOnFrame[frame] = instance.BoneTransforms.ToList();
            }
        }

        private static TimeSpan Position(int frame, int nbFrames, double length, Special special)
        {
            switch (special)
            {
                case Special.None: return TimeSpan.FromSeconds((float)frame / (float)nbFrames * length);
                case Special.ArmsBentDoingThingsWithHands:
                {
                    // Traced: secs = 2.876 + 0.02·sin(2π·frame/nbFrames). Frame 0 samples 2.876 s,
                    // a quarter of the way samples 2.896 s, and three quarters samples 2.856 s, so
                    // the last frame leads smoothly back to the first.
                    double secs = frame / (double)nbFrames;
                    secs *= MathHelper.TwoPi;
                    secs = Math.Sin(secs);
                    secs *= 0.02;
                    return TimeSpan.FromSeconds(2.876 + secs);
                }
                default:
                    throw new NotSupportedException();
            }
        }

        public static bool BoneInRange(int boneIndex, SpacialRange range)
        {
            switch (range)
            {
                case SpacialRange.All: return true;
                // Index 20 and above, plus 12 and 16, count as arms; AllButArms is exactly the
                // complement.
                case SpacialRange.OnlyArms: return boneIndex >= 20 || boneIndex == 16 || boneIndex == 12;
                case SpacialRange.AllButArms: return !BoneInRange(boneIndex, SpacialRange.OnlyArms);
                default:
                    throw new NotSupportedException();
            }
        }

        public enum SpacialRange { All, OnlyArms, AllButArms }
        private enum Special { None, ArmsBentDoingThingsWithHands }
    }
}
