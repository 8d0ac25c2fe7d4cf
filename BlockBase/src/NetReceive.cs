/*
 * Drains every packet waiting for the local network gamer. It reads a message-ID byte that also
 * carries machine-gun flags, plus a sender game time for types that carry one.
 * DontReactOnReceivePacket then filters the packet, and a switch applies it: load and start flags,
 * custom colours, scores, death acknowledgements passed to NetNotifications, and movement sync
 * with prediction and clock correction toward the host. Non-machine-gun projectiles are queued
 * under a lock in RemoteProjectiles, and Fire_Parallel later spawns them. All reads share one
 * PacketReader, so fields must be read in the order they were written.
 */
using System;
using System.Diagnostics;
using BlockData;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Time = BlockBase.Updates.Time;
using System.Collections.Generic;

namespace BlockBase
{
    using MessageID = NetCallbacks.MessageID;
    using Vertex = SpecialBlocks.Vertex;

    public class NetReceive
    {
        /// <summary>
        /// Returns true when a packet should be ignored. Unknown IDs break into the debugger and
        /// are dropped, and settings, score and projectile messages from the local player are
        /// dropped. A spectator ignores projectiles and death acknowledgements, and Sync is applied
        /// only from other players while NetGame is Playing.
        /// </summary>
        public static bool DontReactOnReceivePacket(MessageID messageType, Player senderLocalInstance)
        {
            switch (messageType)
            {
            default:
                Utils.BreakDebugger();
                return true;
            case MessageID.LevelLoaded:
                return false;
            case MessageID.StartGame:
                return false;
            case MessageID.CustomSettingQuery:
            case MessageID.CustomSettingAnswer:
            case MessageID.Score:
                return senderLocalInstance.IsTheLocalPlayer;
            case MessageID.ProjectileCannon:
            case MessageID.ProjectileBuilder:
            case MessageID.ProjectileShotgun:
            case MessageID.ProjectileRailgun:
                return Player.LocalPlayer.NetPlayer.IsSpectator || senderLocalInstance.IsTheLocalPlayer;
            case MessageID.ACKdeath:
                return Player.LocalPlayer.NetPlayer.IsSpectator;
            case MessageID.Sync:
                return senderLocalInstance.IsTheLocalPlayer || NetGame.State != NetGame.StateT.Playing;
            }
        }
        /// <summary>
        /// Reused for every packet: ReceiveData refills it, and RemoteProjectiles.ReceiveNotMG
        /// reads from it too, so that call must happen while its packet is current.
        /// </summary>
        static PacketReader packetReader = new PacketReader();
        /// <summary>
        /// Times only the ApplyPrediction calls, summed over all packets handled in one
        /// ProcessPackets_Serial call and reset at its start.
        /// </summary>
        static Stopwatch predictionWatch = new Stopwatch();
        public static int PredictionTimeMS = 0;
        static MovementState stateBeforeReading;
        public static void ProcessPackets_Serial()
        {
            predictionWatch.Stop();
            predictionWatch.Reset();

            while (Melradex.Networking.Utils.LocalNetworkGamer.IsDataAvailable)
            {
                NetworkGamer gamer;
                Melradex.Networking.Utils.LocalNetworkGamer.ReceiveData(packetReader, out gamer);
                Player sender = null;
                try
                {
                    // A gamer whose Tag is not a Player is reported to the debugger and its packet
                    // is skipped; a null Tag is skipped silently below.
                    sender = (Player)gamer.Tag;
                }
                catch (System.Exception e)
                {
                    Utils.BreakDebugger(e);
                    continue;
                }

                if (sender == null)
                    continue;

                bool firingMG0, firingMG1, firingMG2;
                // The first byte also carries the machine-gun flags that
                // NetMovementSync.Read needs later.
                MessageID packetType = NetMovementSync.UnpackMessageID(packetReader.ReadByte(),
                    out firingMG0, out firingMG1, out firingMG2);

                float senderGameTime = 0f, secondsSinceSend = 0f;
                // Only LevelLoaded and Sync carry the sender's game time after the ID byte.
                // Latency is simulated latency plus half the round trip; for example, a 100 ms
                // round trip gives 0.05 s and a LatestLatency of 50. It is recorded even if the
                // packet is then ignored.
                if (PacketTypeHasSyncInfoAndIsInOrderNotReliable(packetType))
                {
                    senderGameTime = packetReader.ReadSingle();
                    secondsSinceSend = LatencyBase(sender.NetPlayer);
                    if (!gamer.IsLocal)
                        sender.NetPlayer.LatestLatency = (int)(1000f * secondsSinceSend);
                    if ( ScreenChoice.ChooseDebug.ShowClockDiff )
                        sender.NetPlayer.LatestTimeDeviation.X = (int)(1000.0 * (Time.CurrentTime - senderGameTime));
                }

                // Message unused by this game //
                if (DontReactOnReceivePacket(packetType, sender))
                    continue;

                switch (packetType)
                {
                default:
                    continue;
                case MessageID.LevelLoaded:
                    if (sender.NetPlayer.HasLoadedLevel)
                        continue;
                    sender.NetPlayer.HasLoadedLevel = true;
                    continue;
                case MessageID.StartGame:
                    // The host restarts its clock at zero, while other machines start it offset by
                    // the estimated one-way latency to the sender, so the delay before the message
                    // arrived is counted.
                    Time.ResetStartTime(Player.LocalPlayer.NetPlayer.NetGamer.IsHost ? 0 : LatencyBase(sender.NetPlayer));
                    Player.LocalPlayer.Reset_Serial();
                    Player.LocalPlayer.NetPlayer.HasReceivedGameStart = true;
                    continue;
                case MessageID.CustomSettingQuery:
                case MessageID.CustomSettingAnswer:
                    // Reads one byte per entry of Tank.RobotAllColors, in that order, and applies
                    // each to the sender's index.
                    for (int robot_colorDataTypeIndex = 0; robot_colorDataTypeIndex < Tank.RobotAllColors.Length; robot_colorDataTypeIndex++)
                        Tank.SetCustomColorAndSendNewColors(sender.Index, Tank.RobotAllColors[robot_colorDataTypeIndex], packetReader.ReadByte());

                    // A query gets a CustomSettingAnswer addressed to the sending gamer.
                    if (packetType == MessageID.CustomSettingQuery)
                        NetSend.Send(MessageID.CustomSettingAnswer, gamer);

                    // The trailing sub-version byte is optional. If reading it fails, the
                    // exception is swallowed and the player list and settings panel are not marked
                    // for redraw.
                    try
                    {
                        sender.NetPlayer.SubVersionAsChar = (char)packetReader.ReadByte();
                        NetPlayerList.RenderUpToDate = false;
                        MenusBlock.RenderCallbacks.GameSettings.PanelGameSettingsDrawnPlayersUpToDate = false;
                    }
                    catch (Exception)
                    { }

                    continue;
                case MessageID.Score:
                    sender.NetPlayer.Kills = packetReader.ReadUInt16();
                    sender.NetPlayer.Deaths = packetReader.ReadUInt16();
                    continue;

                case MessageID.ProjectileCannon:
                case MessageID.ProjectileBuilder:
                case MessageID.ProjectileShotgun:
                case MessageID.ProjectileRailgun:
                    RemoteProjectiles.ReceiveNotMG(packetType, sender);
                    continue;

                case MessageID.ACKdeath:
                    float timeOfDeath = packetReader.ReadSingle();
                    bool createsBlast = false;
                    // Only a remote sender not yet dead locally is killed here, and createsBlast
                    // records that so the kill effect below fires only for a fresh death.
                    if (!gamer.IsLocal && !sender.Movement.Dead)
                    {
                        sender.Movement.KilledDetectedRemotely(timeOfDeath);
                        createsBlast = true;
                    }

                    byte killerID = packetReader.ReadByte();
                    // The killer defaults to the victim, so an unmatched ID shows as a suicide in
                    // NetNotifications and credits no kill.
                    Player killer = sender;
                    foreach (Player pl in Player.Instances)
                        if (pl.NetPlayer.Enabled && pl.NetPlayer.NetGamer.Id == killerID)
                        { killer = pl; break; }

                    NetNotifications.RegisterDeath(sender, killer);
                    // A local death is counted before the killer is checked, so a local suicide
                    // never credits a kill.
                    if (sender.IsTheLocalPlayer)
                        Player.LocalPlayer.NetPlayer.RegisterDeath();
                    else if ( killer.IsTheLocalPlayer )
                    {
                        Player.LocalPlayer.NetPlayer.RegisterKill();
                        BlockAudio.PlaySFX(BlockAudio.SFXid.Kaching, Player.LocalPlayer);
                        // Stamps a frame about one second ahead: at a FrameTimeSeconds of 1/60,
                        // this is CurrentFrame plus 60.
                        if ( createsBlast )
                            Movement.LastFrameLocalPlayerKilledAnyone = Melradex.MelradexGame.CurrentFrame + (int)(1f / Melradex.MelradexGame.FrameTimeSeconds);
                    }                  
                    continue;
                case MessageID.Sync:
                    // Receiving Sync implies the sender has started and loaded, so both flags are
                    // set even if those messages were never handled.
                    if (!sender.NetPlayer.HasReceivedGameStart)
                        sender.NetPlayer.HasReceivedGameStart = true;
                    if (!sender.NetPlayer.HasLoadedLevel)
                        sender.NetPlayer.HasLoadedLevel = true;

                    // A spectator reads no movement and only follows the host's clock. It uses
                    // AdjustForBigDifference when the clocks are more than 1 s apart and AdjustFor
                    // otherwise.
                    if (Player.LocalPlayer.NetPlayer.IsSpectator)
                    {
                        if (SyncGameTime(sender.NetPlayer))
                        {
                            if (Math.Abs(Time.CurrentTime - senderGameTime) > 1.0)
                                Time.AdjustForBigDifference(senderGameTime, secondsSinceSend);
                            else
                                Time.AdjustFor(senderGameTime, secondsSinceSend);
                        }
                        continue;
                    }

                    // The displayed state becomes the previous state, and smoothing restarts at 1,
                    // before the new state is read over StateSimulation.
                    sender.Movement.StatePrevious = sender.Movement.StateDisplay;

                    // This copy lets a dead sender's state be restored after the read, so the
                    // packet is consumed but its movement is discarded.
                    stateBeforeReading = sender.Movement.StateSimulation;
                    sender.Movement.currentSmoothing = 1f;
                    NetMovementSync.Read(packetReader,
                        ref sender.Movement.StateSimulation,
                        firingMG0, firingMG1, firingMG2,
                        sender, senderGameTime);

                    // Prediction
                    // do not calculate prediction if you're dead (cannot get right timings when dead)
                    if (!sender.Movement.Dead)
                    {
                        // Advances the freshly read state by the estimated one-way latency, and
                        // only this call is timed.
                        predictionWatch.Start();
                        sender.Movement.ApplyPrediction(secondsSinceSend);
                        predictionWatch.Stop();
                    }
                    else
                        sender.Movement.StateSimulation = stateBeforeReading;

                    // Only the host's clock is followed, and only during the first 10 s or while
                    // the local clock is within 0.5 s of sender time plus latency. For example,
                    // local 100.2, sender 99.9 and latency 0.05 give a 0.25 s gap, so AdjustFor
                    // runs.
                    if (SyncGameTime(sender.NetPlayer))
                        if (Time.CurrentTime < 10.0 || Math.Abs(Time.CurrentTime - (senderGameTime + secondsSinceSend)) < 0.5)
                            Time.AdjustFor(senderGameTime, secondsSinceSend);
                    break;
                }
            }

            PredictionTimeMS = (int)predictionWatch.ElapsedMilliseconds;
        }

        /// <summary>
        /// Returns simulated latency plus half the real round-trip time in seconds, or zero when
        /// the player has no gamer.
        /// </summary>
        private static float LatencyBase(NetPlayer sender)
        {
            NetworkGamer gamer = sender.NetGamer;
            if (gamer == null)
                return 0;

            // For example, 20 ms of simulated latency and an 80 ms round trip give 0.06 s.
            return (float)(Melradex.Networking.Utils.SimulatedLatencySeconds + gamer.RoundtripTime.TotalSeconds / 2);
        }

        public static bool PacketTypeHasSyncInfoAndIsInOrderNotReliable(MessageID packetType)
        {
            // These types carry a float game time right after the ID byte. ProcessPackets_Serial
            // relies on this to decide whether to read it, so the list must match how packets are
            // written or later fields are misread.
            switch (packetType)
            {
                default: return false;
                case MessageID.LevelLoaded:
                case MessageID.Sync:
                    return true;
            }
        }

        

        /// <summary>
        /// Clock corrections come only from the host's packets, and a player without a gamer is
        /// never used.
        /// </summary>
        private static bool SyncGameTime(NetPlayer sender)
        {
            return sender.NetGamer != null && sender.NetGamer.IsHost;
        }

        /// <summary>
        /// Buffers remote shots received during packet processing and spawns them later in
        /// Fire_Parallel; the list is locked in both places.
        /// </summary>
        public class RemoteProjectiles
        {
            /// <summary>
            /// One queued shot: its type, the sending player, its start position and direction, and
            /// the game time it was fired at.
            /// </summary>
            private struct ProjectileToSync
            {
                public Vertex.Type Type;
                public Player SenderLocalInstance;
                public Vector3 InitPos, InitDirection;
                public float StartTime;

                public ProjectileToSync(Vertex.Type type, Player senderLocalInstance,
                    Vector3 initPos, Vector3 initDirection, float startTime)
                {
                    Type = type;
                    SenderLocalInstance = senderLocalInstance;
                    InitPos = initPos;
                    InitDirection = initDirection;
                    StartTime = startTime;
                }
            }
            static List<ProjectileToSync> ToSync = new List<ProjectileToSync>(16);

            /// <summary>
            /// Maps projectile messages to vertex types; any other ID throws NotSupportedException.
            /// </summary>
            static Vertex.Type ProjType(MessageID messageType)
            {
                switch (messageType)
                {
                    case MessageID.ProjectileCannon: return Vertex.Type.CannonProjectile;
                    case MessageID.ProjectileBuilder: return Vertex.Type.BuilderProjectile;
                    case MessageID.ProjectileShotgun: return Vertex.Type.ShotgunProjectile;
                    case MessageID.ProjectileRailgun: return Vertex.Type.RailgunProjectile;
                    default: throw new NotSupportedException();
                }
            }

            /// <summary>
            /// Reads the exit position, direction and game time from the shared reader in that
            /// order, with no machine-gun frame offset.
            /// </summary>
            public static void ReceiveNotMG(MessageID messageType, Player senderLocalInstance)
            {
                ReceiveAnyProj(ProjType(messageType), senderLocalInstance,
                    packetReader.ReadVector3(), packetReader.ReadVector3(), packetReader.ReadSingle(), 0);
            }

            /// <param name="MGframesInPast"> For MachineGun updates: number of frames it was. Used for corrections for inexact framerate</param>
            public static void ReceiveAnyProj(Vertex.Type projType, Player senderLocalInstance,
                Vector3 cannonExitPos, Vector3 orientationGunDir, float remoteGameTime, int MGframesInPast)
            {
                // Machine-gun shots record when firing was last seen; further down,
                // LastRemoteMGproj is replaced only by a later time, so an older packet never
                // overwrites a newer one.
                if (projType == Vertex.Type.MachineGunProjectile) // record last received MG proj
                {
                    senderLocalInstance.NetPlayer.LastTimeFiringRemoteMG = Time.CurrentTime;
                }

                // A remote time more than 0.4 s from the local clock is replaced by the local
                // clock minus the sender's last latency and the machine-gun frame offset. For
                // example, local 50.0, latency 80 ms and 2 frames at 1/60 s give about 49.887.
                if (Math.Abs(remoteGameTime - Time.CurrentTime) > 0.4f)
                {
                    remoteGameTime = (float)Time.CurrentTime - senderLocalInstance.NetPlayer.LatestLatency / 1000f;
                    remoteGameTime -= Melradex.MelradexGame.FrameTimeSeconds * MGframesInPast;
                }

                // only update remote LastRemoteMGproj if it comes later in time
                if (projType == Vertex.Type.MachineGunProjectile)
                    if (remoteGameTime > senderLocalInstance.NetPlayer.LastRemoteMGproj.Time)
                        senderLocalInstance.NetPlayer.LastRemoteMGproj.Set(ref remoteGameTime, ref cannonExitPos, ref orientationGunDir);

                // The queue is shared with Fire_Parallel, which drains it under the same lock.
                lock (ToSync)
                {
                    // A shotgun message is one trigger pull: the sender's gun rerolls its offsets,
                    // and one pellet is queued per offset, each with its direction renormalised.
                    if (projType == Vertex.Type.ShotgunProjectile)
                    {
                        senderLocalInstance.gun.RandomizeShotgunOffsets();
                        foreach (Vector3 offset in senderLocalInstance.gun.shotgunOffsets)
                            ToSync.Add(new ProjectileToSync(projType, senderLocalInstance,
                                cannonExitPos, Vector3.Normalize(orientationGunDir + offset), remoteGameTime));
                    }
                    else
                        ToSync.Add(new ProjectileToSync(projType, senderLocalInstance,
                            cannonExitPos, orientationGunDir, remoteGameTime));
                }
            }

            /// <summary>
            /// Spawns every queued shot and empties the queue while holding the lock, so shots
            /// queued meanwhile wait for the next call instead of being cleared unseen.
            /// </summary>
            public static void Fire_Parallel()
            {
                lock (ToSync)
                {
                    foreach (ProjectileToSync proj in ToSync)
                    {
                        // Builder shots fire directly through Gun.FireBuilderInput_Parallel with a
                        // block type from FindNearestColor, and leave newProj at its default.
                        Vertex newProj = default(Vertex);
                        switch (proj.Type)
                        {  
                            case Vertex.Type.MachineGunProjectile:
                                newProj = Vertex.NewMachineGunProjectile(proj.InitPos, Player.OrientationFromDirNotUp( proj.InitDirection ), proj.StartTime, proj.SenderLocalInstance.Index);
                                break;
                            case Vertex.Type.CannonProjectile:
                                newProj = Vertex.NewCannonProjectile(proj.InitPos, proj.InitDirection, proj.StartTime, proj.SenderLocalInstance.Index);
                                proj.SenderLocalInstance.gun.GenerateCannonShootParticles(proj.InitPos - proj.InitDirection);
                                BlockAudio.PlaySFX(BlockAudio.SFXid.FireRocket, proj.SenderLocalInstance);
                                break;
                            case Vertex.Type.BuilderProjectile:
                                Gun.FireBuilderInput_Parallel(proj.InitPos, proj.InitDirection, proj.StartTime, FindNearestColor(proj.InitPos, proj.InitDirection));
                                break;
                            case Vertex.Type.ShotgunProjectile:
                                newProj = Vertex.NewShotgunProjectile(proj.InitPos, proj.InitDirection, proj.StartTime, proj.SenderLocalInstance.Index);
                                BlockAudio.PlaySFX(BlockAudio.SFXid.Shotgun, proj.SenderLocalInstance);
                                break;
                            case Vertex.Type.RailgunProjectile:
                                // Railgun shots start at the local current time rather than the
                                // sender's time.
                                newProj = Vertex.NewRailgunProjectile(proj.InitPos, proj.InitDirection, (float)Time.CurrentTime, proj.SenderLocalInstance.Index);
                                BlockAudio.PlaySFX(BlockAudio.SFXid.Laser, proj.SenderLocalInstance);
                                break;
                        }

                        if (Projectile.IsCollidable(proj.Type)) // treated like local projectiles in this case
                        {
                            bool hit = false;

                            // Other collidable shots are replayed frame by frame from their start
                            // time up to GameTimeUnpaused, with the last step clipped. For
                            // example, start 10.00, now 10.05 and a 1/60 s frame give three steps,
                            // and the first hit stops the loop.
                            if (proj.Type != Vertex.Type.RailgunProjectile) // perform extra calculations, as the ray could start hitting something after being sent
                            {
                                for (float t = proj.StartTime; !hit && t < SpecialBlocks.GameTimeUnpaused; t += Melradex.MelradexGame.FrameTimeSeconds)
                                    Projectile.UpdateCollidableProjectile_Parallel(proj.Type, ref newProj, t, Math.Min(t + Melradex.MelradexGame.FrameTimeSeconds, (float)SpecialBlocks.GameTimeUnpaused), out hit);
                            }

                            // A shot that hit something during this catch-up is never added, so it
                            // never appears in flight.
                            if (!hit)
                                SpecialBlocks.Add_Parallel(newProj);
                        }
                    }

                    ToSync.Clear();
                }
            }

            /// <summary>
            /// Starts at the grid cell of the second argument and steps along the sign of the
            /// second minus the first. At distances 1 to 4 it checks the X, then Y, then Z
            /// neighbour and returns the first non-Air block, or Yellow if all twelve checks are
            /// Air. An axis with a zero sign rechecks the starting cell.
            /// </summary>
            private static BlockData.Block.Type FindNearestColor(Vector3 builderProjStartPos, Vector3 builderProjEndPos)
            {
                int dirX = Math.Sign(builderProjEndPos.X - builderProjStartPos.X);
                int dirY = Math.Sign(builderProjEndPos.Y - builderProjStartPos.Y);
                int dirZ = Math.Sign(builderProjEndPos.Z - builderProjStartPos.Z);

                BlockData.Point3D start = BlockData.Point3D.ConvertFromFloat(builderProjEndPos);
                for (int i = 1; i < 5; i++)
                {
                    BlockData.Block.Type ret = BlockData.LevelData.Current.Get(start.X + dirX * i, start.Y, start.Z);
                    if (ret != BlockData.Block.Type.Air)
                        return ret;
                    ret = BlockData.LevelData.Current.Get(start.X, start.Y + dirY * i, start.Z);
                    if (ret != BlockData.Block.Type.Air)
                        return ret;
                    ret = BlockData.LevelData.Current.Get(start.X, start.Y, start.Z + dirZ * i);
                    if (ret != BlockData.Block.Type.Air)
                        return ret;
                }
                return BlockData.Block.Type.Yellow;
            }
        }
    }
}
