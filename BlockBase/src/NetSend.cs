/*
 * Builds and sends every outgoing network message from the local player. Send writes the message
 * ID, a timestamp for in-order message types, and a payload chosen by message type, then sends
 * reliably or in order. SendSyncInfo runs each frame: it sends any pending projectile, a movement
 * sync or level-loaded message at a fixed frame interval, and the score when it changed.
 * Projectiles are registered from parallel code into one shared slot under a lock, so only the
 * latest one registered between two sends goes out.
 */
using System;
using Melradex;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework;
using BlockData;
using Vertex = BlockBase.SpecialBlocks.Vertex;

namespace BlockBase
{
    public class NetSend
    {
        public class ProjectileToSyncT
        {
            public bool NeedsSyncing;
            public Vertex.Type Type;

            /// <summary>
            /// Types without a mapping, such as MachineGunProjectile, throw NotSupportedException.
            /// </summary>
            public NetCallbacks.MessageID MessageID
            {
                get
                {
                    switch (Type)
                    {
                        case Vertex.Type.CannonProjectile: return NetCallbacks.MessageID.ProjectileCannon;
                        case Vertex.Type.BuilderProjectile: return NetCallbacks.MessageID.ProjectileBuilder;
                        case Vertex.Type.ShotgunProjectile: return NetCallbacks.MessageID.ProjectileShotgun;
                        case Vertex.Type.RailgunProjectile: return NetCallbacks.MessageID.ProjectileRailgun;
                        default: throw new NotSupportedException();
                    }
                }
            }

            public Vector3 InitPos;
            public Vector3 InitDirection;
            public float StartTime;
        }

        static PacketWriter packetWriter = new PacketWriter();
        /// <summary>
        /// The single slot shared by RegisterLocalProjectile_Parallel and SendSyncInfo; it also
        /// serves as their lock.
        /// </summary>
        static ProjectileToSyncT ProjectileToSync = new ProjectileToSyncT();

        // convenience for common cases
        public static void Send(NetCallbacks.MessageID messageID)
        {
            Send(messageID, null);
        }

        public static void Send(NetCallbacks.MessageID messageID, NetworkGamer recipient)
        {
            // Spectators send no movement, death or projectile messages, but still send settings,
            // score and level-loaded messages.
            if (Player.LocalPlayer.NetPlayer.IsSpectator)
            {
                switch (messageID)
                {
                    // spectator does not send the following messages
                    case NetCallbacks.MessageID.Sync:
                    case NetCallbacks.MessageID.ACKdeath:
                    case NetCallbacks.MessageID.ProjectileBuilder:
                    case NetCallbacks.MessageID.ProjectileShotgun:
                    case NetCallbacks.MessageID.ProjectileRailgun:
                    case NetCallbacks.MessageID.ProjectileCannon:
                        return;
                    default:
                        break;
                }
            }

            // During the intro only the color settings messages go out.
            if (Updates.IsIntro)
            {
                switch (messageID)
                {
                    case NetCallbacks.MessageID.CustomSettingQuery:
                    case NetCallbacks.MessageID.CustomSettingAnswer:
                        break; // intro level sends colors
                    default:
                        return;
                }
            }

            // Every return above comes before this write, so a dropped message leaves nothing in
            // the writer.
            packetWriter.Write(NetMovementSync.PackMessageID(messageID));
            if (NetReceive.PacketTypeHasSyncInfoAndIsInOrderNotReliable(messageID))
                packetWriter.Write((float)Updates.Time.CurrentTime);

            switch (messageID)
            {
                case NetCallbacks.MessageID.CustomSettingQuery:
                case NetCallbacks.MessageID.CustomSettingAnswer:
                    // One byte per robot color, followed by this build's sub-version as a byte.
                    for (int p = 0; p < Tank.RobotAllColors.Length; p++)
                        packetWriter.Write(MenusBlock.Garage.ColorChosenAsByte(p));
                    packetWriter.Write((byte)NetCallbacks.SubVersionProperty);
                    break;

                case NetCallbacks.MessageID.Sync:
                    NetMovementSync.Write(packetWriter);
                    break;

                case NetCallbacks.MessageID.ACKdeath:
                    packetWriter.Write((float)Updates.Time.CurrentTime);

                    // Names the killer's gamer ID, or the local gamer's own ID when no killer
                    // index is recorded.
                    byte? killer = Player.LocalPlayer.Movement.DeathKillerLocalIndex;
                    if (!killer.HasValue)
                        packetWriter.Write(Player.LocalPlayer.NetPlayer.NetGamer.Id);
                    else
                        packetWriter.Write(Player.Instances[killer.Value].NetPlayer.NetGamer.Id);
                    break;

                case NetCallbacks.MessageID.Score:
                    // Sent as 16-bit values, so counts above 65535 wrap.
                    packetWriter.Write((ushort)Player.LocalPlayer.NetPlayer.Kills);
                    packetWriter.Write((ushort)Player.LocalPlayer.NetPlayer.Deaths);
                    break;
            
                case NetCallbacks.MessageID.ProjectileCannon:
                case NetCallbacks.MessageID.ProjectileBuilder:
                case NetCallbacks.MessageID.ProjectileShotgun:
                case NetCallbacks.MessageID.ProjectileRailgun:
                    packetWriter.Write(ProjectileToSync.InitPos);
                    packetWriter.Write(ProjectileToSync.InitDirection);
                    packetWriter.Write(ProjectileToSync.StartTime);
                    break;
            }

            // send the packet
            SendDataOptions sendOptions = NetReceive.PacketTypeHasSyncInfoAndIsInOrderNotReliable(messageID) ? SendDataOptions.InOrder : SendDataOptions.Reliable;
            if (recipient != null)
                Melradex.Networking.Utils.LocalNetworkGamer.SendData(packetWriter, sendOptions, recipient);
            else
                Melradex.Networking.Utils.LocalNetworkGamer.SendData(packetWriter, sendOptions);
        }

        public static void SendSyncInfo()
        {
            // Sends under the lock, so a parallel registration waits instead of changing the slot
            // halfway through a write.
            lock (ProjectileToSync)
            {
                if (ProjectileToSync.NeedsSyncing)
                {
                    Send(ProjectileToSync.MessageID);
                    ProjectileToSync.NeedsSyncing = false;
                }
            }

            if (MelradexGame.CurrentFrame % Melradex.Networking.Utils.FrameBetweenSyncPackets == 0)
            {
                if (NetGame.State == NetGame.StateT.Playing)
                    Send(NetCallbacks.MessageID.Sync);
                else
                {
                    // While loading, LevelLoaded is repeated each interval once the load screen
                    // and level loading are done.
                    if (NetGame.State == NetGame.StateT.Loading)
                        if (!LoadScreen.Enabled && !LevelData.Loading)
                            Send(NetCallbacks.MessageID.LevelLoaded);
                }
            }

            Player.LocalPlayer.NetPlayer.SendScoreIfChanged();
        }

        /// <summary>
        /// Returns at once outside network games; otherwise it overwrites any projectile not yet
        /// sent.
        /// </summary>
        public static void RegisterLocalProjectile_Parallel(Vertex.Type type, Vector3 initPos, Vector3 initDirection, float startTime)
        {
            if (!NetGame.IsNetworkGame)
                return;

            lock (ProjectileToSync)
            {
                ProjectileToSync.Type = type;
                ProjectileToSync.InitPos = initPos;
                ProjectileToSync.InitDirection = initDirection;
                ProjectileToSync.StartTime = startTime;
                ProjectileToSync.NeedsSyncing = true;
            }
        }
    }
}
