/*
 * Encodes the local player's movement, inputs and recent machine-gun shots into fixed-width fields
 * of a sync packet, and decodes them into a remote player's MovementState, spawning the remote
 * shots locally. Positions are scaled into ushorts over the level size widened by a margin on
 * every side. Angles, velocities and inputs become signed or unsigned ratios stored in shorts or
 * bytes. The message ID byte holds the sync type in its low bits plus three shot-slot flags.
 * PackMessageID must run before Write for the same packet, because it clears slots that Write then
 * checks when deciding whether to append shot fields. Read consumes the fields in exactly the
 * order Write emits them.
 */
using System;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Melradex.Networking;

namespace BlockBase
{
    public class NetMovementSync
    {
        /// <summary>
        /// Margin added below zero and above the level size on each axis, so positions up to 30
        /// units outside the level still fall inside the packed range.
        /// </summary>
        private const int PackPositionGapInEveryDirection = 30;
        /// <summary>
        /// Flag bits added to the message ID; every message ID must stay below 16 to leave these
        /// bits free.
        /// </summary>
        private const byte IDbitMG0 = 16;
        private const byte IDbitMG1 = 32;
        private const byte IDbitMG2 = 64;

        public static void Write(PacketWriter packetWriter)
        {
            var p = Player.LocalPlayer.Movement;
            packetWriter.Write(PackPosition(p.StateSimulation.position.X, BlockData.LevelData.Current.Size.X)); // 2
            packetWriter.Write(PackPosition(p.StateSimulation.position.Y, BlockData.LevelData.Current.Size.Y)); // 2
            packetWriter.Write(PackPosition(p.StateSimulation.position.Z, BlockData.LevelData.Current.Size.Z)); // 2

            packetWriter.Write(DoubleRatioToByte(p.StateSimulation.orientationBase.Forward.X)); // 1
            packetWriter.Write(DoubleRatioToByte(p.StateSimulation.orientationBase.Forward.Z)); // 1

            // The turret angle is sent as a fraction of a full turn in 0..1; the cannon angle is a
            // signed fraction of RotationCannonMax.
            packetWriter.Write(SingleRatioToShort(p.StateSimulation.rotationTurret / MathHelper.TwoPi)); // 2
            packetWriter.Write(DoubleRatioToShort(p.StateSimulation.rotationCannon / Movement.RotationCannonMax)); // 2

            // Horizontal velocity is divided by 0.7 so ±0.7 maps to ±1. Vertical velocity is
            // shifted into 0..1 instead: for example, velocity.Y of 0.35 gives (0.35 + 0.7) / 1.4
            // = 0.75.
            Vector2 veloHor = new Vector2(p.StateSimulation.velocity.X, p.StateSimulation.velocity.Z) / 0.7f;
            packetWriter.Write(DoubleRatioToShort(veloHor.X));
            packetWriter.Write(DoubleRatioToShort(veloHor.Y));
            float veloVer = ((p.StateSimulation.velocity.Y - (-0.7f)) / (0.7f * 2f));
            packetWriter.Write(SingleRatioToShort(veloVer));

            packetWriter.Write(DoubleRatioToShort(p.inputLook.X));
            packetWriter.Write(DoubleRatioToShort(p.inputLook.Y));
            packetWriter.Write(DoubleRatioToShort(p.inputMove.X));
            packetWriter.Write(DoubleRatioToShort(p.inputMove.Y));

            // The low seven bits carry the altitude input. The top bit (128) tells the receiver
            // the sender is alive, past the load screen and has a chosen loadout; Read strips it
            // with the same threshold.
            byte inputAltitude = PackInputAltitudeInLeastSignifcantSevenBits(p);
            if (!p.player.Movement.Dead && LoadScreen.Finished && p.player.LoadOutIsChosen) inputAltitude += 128;
            packetWriter.Write(inputAltitude);

            if (Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[0].HasValue
                || Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[1].HasValue
                || Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[2].HasValue)
            {
                // With one frame between packets, PackMessageID has already cleared slot 1, so
                // slot 0's shot is copied into it. The first shot field then carries that shot,
                // and Read takes MG0's direction from it.
                if (Melradex.Networking.Utils.FrameBetweenSyncPackets == 1) Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[1] = Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[0];
                // Both shot fields are always written together, 12 bytes each, because Read reads
                // both whenever any flag bit is set.
                WriteMGfield(packetWriter, Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[1]);
                WriteMGfield(packetWriter, Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[2]);
            }
        }

        private static void WriteMGfield(PacketWriter packetWriter, Matrix? mgPosDir)
        {
            if (!mgPosDir.HasValue)
            {
                // Six zero shorts keep an empty field at the same 12 bytes as a real shot. Read
                // sees the zero direction and, for MG0, substitutes the gun's forward vector.
                for (int i = 0; i < 6; i++) packetWriter.Write((short)0);
                return;
            }
            Vector3 position = mgPosDir.Value.Translation;
            Vector3 dir = mgPosDir.Value.Forward;
            packetWriter.Write(PackPosition(position.X, BlockData.LevelData.Current.Size.X)); // 2
            packetWriter.Write(PackPosition(position.Y, BlockData.LevelData.Current.Size.Y)); // 2
            packetWriter.Write(PackPosition(position.Z, BlockData.LevelData.Current.Size.Z)); // 2

            packetWriter.Write(DoubleRatioToShort(dir.X)); // 2
            packetWriter.Write(DoubleRatioToShort(dir.Y)); // 2
            packetWriter.Write(DoubleRatioToShort(dir.Z)); // 2
        }

        /// <summary>
        /// Passes the value through the packet encoding and back, so a value computed on the
        /// receiver has the same precision as one read from a packet.
        /// </summary>
        private static Vector3 RoundHighPrecisionPosition(Vector3 position)
        {
            Vector3 unpacked;
            UnpackPosition(
                PackPosition(position.X, BlockData.LevelData.Current.Size.X),
                PackPosition(position.Y, BlockData.LevelData.Current.Size.Y),
                PackPosition(position.Z, BlockData.LevelData.Current.Size.Z),
                out unpacked);
            return unpacked;
        }

        private static Vector3 RoundHighPrecisionDirection(Vector3 direction)
        {
            return new Vector3(
                DoubleRatioFromShort(DoubleRatioToShort(direction.X)),
                DoubleRatioFromShort(DoubleRatioToShort(direction.Y)),
                DoubleRatioFromShort(DoubleRatioToShort(direction.Z)));
        }

        private static ushort PackPosition(float position, int dimensionLength)
        {
            // Maps -30 .. size+30 onto 0..65535. For example, position 10 on a 100-long axis gives
            // 40 / 160 = 0.25, packed as 16383, which UnpackPosition turns back into about 9.998.
            // One step is 160 / 65535 ≈ 0.0024 units.
            float ratio = (position + PackPositionGapInEveryDirection) / (dimensionLength + PackPositionGapInEveryDirection * 2);
            return (ushort)(Melradex.Utils.clampRatio(ratio) * (float)ushort.MaxValue);
        }

        private static void UnpackPosition(ushort packedX, ushort packedY, ushort packedZ, out Vector3 position)
        {
            position = new Vector3(
                ((float)packedX / (float)ushort.MaxValue * (BlockData.LevelData.Current.Size.X + PackPositionGapInEveryDirection * 2))   - PackPositionGapInEveryDirection,
                ((float)packedY / (float)ushort.MaxValue * (BlockData.LevelData.Current.Size.Y + PackPositionGapInEveryDirection * 2))   - PackPositionGapInEveryDirection,
                ((float)packedZ / (float)ushort.MaxValue * (BlockData.LevelData.Current.Size.Z + PackPositionGapInEveryDirection * 2))   - PackPositionGapInEveryDirection);
        }

        public static byte PackMessageID(NetCallbacks.MessageID messageID)
        {
            byte b = (byte)messageID;
            // An ID of 16 or more would collide with the shot flags, so it breaks into the
            // debugger and is returned unmodified.
            if (b >= IDbitMG0)
            {
                Melradex.Utils.BreakDebugger();
                return b;
            }

            // Only sync messages carry shot flags. Slot 1 is kept only when at least two frames
            // separate packets, and slot 2 only when at least three; otherwise the slot is cleared
            // and gets no flag.
            if (messageID == NetCallbacks.MessageID.Sync)
            {
                if (Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[0].HasValue) b += IDbitMG0;
                if (Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[1].HasValue)
                {
                    if (Melradex.Networking.Utils.FrameBetweenSyncPackets < 2) Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[1] = null; else b += IDbitMG1;
                }
                if (Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[2].HasValue)
                {
                    if (Melradex.Networking.Utils.FrameBetweenSyncPackets < 3) Player.LocalPlayer.gun.LocalMGshotsMostRecentFirst[2] = null; else b += IDbitMG2;
                }
            }
            return b;
        }

        public static NetCallbacks.MessageID UnpackMessageID(byte input, out bool firingMG0, out bool firingMG1, out bool firingMG2)
        {
            firingMG0 = false; firingMG1 = false; firingMG2 = false;
            // Tests the flags from the highest down, subtracting each one, so any input below 128
            // splits cleanly. For example, 53 is not ≥ 64, drops 32 to 21, then drops 16 to 5,
            // giving MG1 and MG0 set and ID 5.
            if (input >= IDbitMG2) { firingMG2 = true; input -= IDbitMG2; }
            if (input >= IDbitMG1) { firingMG1 = true; input -= IDbitMG1; }
            if (input >= IDbitMG0) { firingMG0 = true; input -= IDbitMG0; }
            return (NetCallbacks.MessageID)input;
        }

        /// <summary>
        /// Maps -1..1 onto the full short range via (r + 1) / 2. A ratio of 0 lerps to -0.5, which
        /// the cast truncates to 0, so zero survives the round trip exactly.
        /// </summary>
        private static short DoubleRatioToShort(float doubleRatio) { return (short)MathHelper.Lerp(short.MinValue, short.MaxValue, ((Melradex.Utils.clampDoubleRatio(doubleRatio) + 1) / 2)); }
        private static float DoubleRatioFromShort(short value) { return ((float)value / short.MaxValue); }    // permits unpacking to -1.xxx, that's okay

        private static short SingleRatioToShort(float singleRatio) { return (short)MathHelper.Lerp(short.MinValue, short.MaxValue, Melradex.Utils.clampRatio(singleRatio)); }
        private static float SingleRatioFromShort(short value) { return (value - (float)short.MinValue) / ushort.MaxValue; }

        private static byte SingleRatioToByte(float singleRatio) { return (byte)(Melradex.Utils.clampRatio(singleRatio) * (float)byte.MaxValue); }
        private static float SingleRatioFromByte(byte value) { return (float)value / byte.MaxValue; }

        /// <summary>
        /// A ratio of 0 packs as 127 (from 127.5), which DoubleRatioFromByte decodes to about
        /// -0.004; no byte decodes to exactly 0.
        /// </summary>
        private static byte DoubleRatioToByte(float doubleRatio) { return (byte)((Melradex.Utils.clampDoubleRatio(doubleRatio) + 1) / 2f * (float)byte.MaxValue); }
        private static float DoubleRatioFromByte(byte value) { return MathHelper.Lerp(-1, 1, (float)value / byte.MaxValue); }

        private static void UnpackOrientation(PacketReader packetReader, ref Matrix orientation)
        {
            // Only the horizontal heading is sent. Up is forced to world up and Left is rebuilt
            // from Up and Forward. Because neither byte decodes to 0, the vector being normalized
            // is never zero.
            orientation.Forward = Vector3.Normalize(new Vector3(DoubleRatioFromByte(packetReader.ReadByte()), 0, DoubleRatioFromByte(packetReader.ReadByte())));
            orientation.Up = Vector3.Up;
            orientation.Left = Vector3.Normalize(Vector3.Cross(orientation.Up, orientation.Forward));
            MovementState.DebugCheckOrientationMatrix(ref orientation);
        }

        private static byte PackInputAltitudeInLeastSignifcantSevenBits(Movement player)
        {
            return 0;
        }

        private static void UnpackInputAltitude(byte value, Movement player)
        {
        }

        public static void Read(PacketReader packetReader, ref MovementState stateToReadInto, bool firingMG0, bool firingMG1, bool firingMG2, Player senderLocalInstance, float remoteGameTime)
        {
            Vector3 position;
            UnpackPosition(packetReader.ReadUInt16(), packetReader.ReadUInt16(), packetReader.ReadUInt16(), out position);
            stateToReadInto.position = position;

            UnpackOrientation(packetReader, ref stateToReadInto.orientationBase);
            stateToReadInto.rotationTurret = SingleRatioFromShort(packetReader.ReadInt16()) * MathHelper.TwoPi;
            stateToReadInto.rotationCannon = DoubleRatioFromShort(packetReader.ReadInt16()) * Movement.RotationCannonMax;
            stateToReadInto.ComputeMatrixOtherThanBase();

            Vector2 veloHor = new Vector2(DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16())) * 0.7f;
            // Maps the vertical 0..1 ratio back onto -0.7..0.7 and rebuilds velocity as (x,
            // vertical, z), caching its length in VeloLen.
            float veloVer = MathHelper.Lerp(-0.7f, 0.7f, SingleRatioFromShort(packetReader.ReadInt16()));
            stateToReadInto.velocity = new Vector3(veloHor.X, veloVer, veloHor.Y);
            stateToReadInto.VeloLen = stateToReadInto.velocity.Length();

            Vector2 inputLook, inputMove;
            inputLook = new Vector2(DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()));
            inputMove = new Vector2(DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()));
            byte inputAltitude = packetReader.ReadByte();
            bool aliveAndLoadOutIsChosen = false;
            if (inputAltitude >= 128) { aliveAndLoadOutIsChosen = true; inputAltitude -= 128; }
            senderLocalInstance.Movement.inputLook = inputLook;
            senderLocalInstance.Movement.inputMove = inputMove;
            UnpackInputAltitude(inputAltitude, senderLocalInstance.Movement);
            // A dead local copy is revived only when the sender reports ready and the packet's
            // game time differs from the recorded death time by more than 0.3 s.
            if (aliveAndLoadOutIsChosen && senderLocalInstance.Movement.Dead && Math.Abs(remoteGameTime - senderLocalInstance.Movement.DeathTime) > 0.3f)
                senderLocalInstance.Movement.ResetDeathState();

            if (firingMG0 || firingMG1 || firingMG2)
            {
                // Both shot fields are present whenever any flag is set, so both are always read
                // here to keep the reader aligned with Write.
                Vector3 positionMG1;
                UnpackPosition(packetReader.ReadUInt16(), packetReader.ReadUInt16(), packetReader.ReadUInt16(), out positionMG1);
                Vector3 dirMG1 = new Vector3(DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()));
                Vector3 positionMG2;
                UnpackPosition(packetReader.ReadUInt16(), packetReader.ReadUInt16(), packetReader.ReadUInt16(), out positionMG2);
                Vector3 dirMG2 = new Vector3(DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()), DoubleRatioFromShort(packetReader.ReadInt16()));

                // MG0 is the shot of the packet's own frame. Its position is recomputed from the
                // received state at packet precision, and its direction comes from the first field
                // unless that field was empty and decoded to zero.
                if (firingMG0) NetReceive.RemoteProjectiles.ReceiveAnyProj(SpecialBlocks.Vertex.Type.MachineGunProjectile, senderLocalInstance,
                    RoundHighPrecisionPosition(stateToReadInto.ComputeCannonExitPosForFiring),
                    dirMG1 != Vector3.Zero ? dirMG1 : RoundHighPrecisionDirection(stateToReadInto.orientationGuns.Forward),
                    remoteGameTime, 0);
                if (firingMG1){ NetReceive.RemoteProjectiles.ReceiveAnyProj(SpecialBlocks.Vertex.Type.MachineGunProjectile, senderLocalInstance, positionMG1, dirMG1, remoteGameTime - 1.0f * MelradexGame.FrameTimeSeconds, 1); }
                if (firingMG2) {
                    NetReceive.RemoteProjectiles.ReceiveAnyProj(SpecialBlocks.Vertex.Type.MachineGunProjectile, senderLocalInstance, positionMG2, dirMG2, remoteGameTime - 2.0f * MelradexGame.FrameTimeSeconds, 2);
                    // If this sender's last remote MG projectile is under 8 frames old, the frames
                    // between slot 2 and that shot are filled by interpolation. With 5 frames
                    // between packets, i = 3 and 4 give t = 1/3 and 2/3, each backdated i frames.
                    if (Updates.Time.TimeSince(senderLocalInstance.NetPlayer.LastRemoteMGproj.Time) < MelradexGame.FrameTimeSeconds * 8)
                    {
                        for (int i = 3; i < Melradex.Networking.Utils.FrameBetweenSyncPackets; i++)
                        {
                            float t = (i - 2.0f) / (Melradex.Networking.Utils.FrameBetweenSyncPackets - 2.0f);
                            try { NetReceive.RemoteProjectiles.ReceiveAnyProj(SpecialBlocks.Vertex.Type.MachineGunProjectile, senderLocalInstance,
                                Vector3.Lerp(positionMG2, senderLocalInstance.NetPlayer.LastRemoteMGproj.Pos, t),
                                Vector3.Normalize(Vector3.Lerp(dirMG2, senderLocalInstance.NetPlayer.LastRemoteMGproj.Dir, t)),
                                remoteGameTime - i * MelradexGame.FrameTimeSeconds, i);
                            }
                            catch (Exception ex) { Melradex.Utils.BreakDebugger(ex); }
                        }
                    }
                }
            } else senderLocalInstance.NetPlayer.LastTimeFiringRemoteMG = -300;
        }
    }
}
