/*
 * Runs the per-frame game update on two threads and prepares the world for level changes.
 * UpdateSerial advances the clock, moves players, exchanges network packets and schedules chunk
 * rebuilds, then signals UpdateThreadEvent. UpdateParallel loops on that event and runs one pass
 * per signal under LevelData.ReLoadLock, firing guns, updating special and particle blocks and
 * removing exploded blocks. SynchronizeBeforeWorldChange_Serial takes the same lock and waits for
 * the rebuild threads before it resets block lists and disposes chunks. ResetOnNewLevel_Parallel
 * only raises a flag that UpdateSerial acts on, and the nested Time class holds the game clock
 * that UpdateSerial refreshes and network code corrects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Melradex;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melradex.Threading;
using BlockData;
using Microsoft.Xna.Framework.Net;
using BlockShader;
using Microsoft.Xna.Framework.GamerServices;

namespace BlockBase
{
    public class Updates
    {
        /// <summary>
        /// Auto-reset: each Set lets one waiting UpdateParallel pass run and rearms, so several
        /// Sets before the worker waits yield a single pass.
        /// </summary>
        public static System.Threading.AutoResetEvent UpdateThreadEvent = new System.Threading.AutoResetEvent(false);

        public const bool DebugFreezeTime = false;

        /// <summary>
        /// Vehicle parts whose orientation MovementState keeps (Tank.IndexTurret, Tank.IndexCannon), and the shotgun bullet's special-block type.
        /// </summary>
        public enum MeshIdentifier { GunShotgunBullet = (int)SpecialBlocks.Vertex.Type.ShotgunProjectile, TurretHigh = Tank.IndexTurret, Guns = Tank.IndexCannon }

        public static bool DeferredExit = false;
        public static ManagedThread ThreadSave;

        /// <summary>
        /// Begin and end marks are paired by passing the same label.
        /// </summary>
        private static readonly string timerulerSerialMovement = "U SERIAL MOVEMENT"; 
        private static readonly string timerulerSerialChunkRebuild = "U SERIAL CHUNK REBUILD";

        public class NewChunkCopyThread
        {
            public static void LoadContent(int nothing)
            {
                // Initial capacity is four times the per-shot explosion limit; each parallel pass
                // empties the list after removing its blocks.
                BlocksDetectedExplodedToRemove = new List<Block.BlockAndColor>(Projectile.MaxBlocksExplodedCountPerShoot * 4);
            }

            public static void ReadAndLaunchParallelCopy(ContentReader input, Chunk chunk, int vertexToRead)
            {
            }

        }

        /// <summary>
        /// Total game time in seconds at which the intro camera path starts; UpdateIntroCamera
        /// measures elapsed time from it.
        /// </summary>
        public static double IntroStartTime = 0;
        /// <summary>
        /// Level index that makes IsIntro true; also the level loaded after repeated parallel
        /// update failures.
        /// </summary>
        public const int IntroLevelIndex = 99;
        private static SplineTraj CamIntroPath;

        #region Intro
        public static bool IsIntro { get { return CurrentLevelIndex == IntroLevelIndex; } }
        public static readonly Vector3 IntroPlayerPos = new Vector3(494, 64, 474);
        private static List<Vector3> _camRandomSpline = new List<Vector3>();
        /// <summary>
        /// Builds the closed intro camera path from eight points.
        /// </summary>
        public static void LoadContent()
        {

            _camRandomSpline = new List<Vector3>
            {
                new Vector3(511, 76, 403),
                new Vector3(469, 68, 462),
                new Vector3(510, 71, 520),
                new Vector3(461, 106, 518),
                new Vector3(296, 23, 464),
                new Vector3(230, 189, 307),
                new Vector3(320, 33, 152),
                new Vector3(511, 65, 321)
            };
            // Add a dummy point at the beginning and at the end
            _camRandomSpline.Insert(0, _camRandomSpline[_camRandomSpline.Count - 1]);
            // After the insert, index 1 holds the original first point and index 2 the second, so
            // the list becomes P7, P0 … P7, P0, P1 (11 points): both ends carry the points around
            // the loop's wrap-around.
            _camRandomSpline.Add(_camRandomSpline[1]);
            _camRandomSpline.Add(_camRandomSpline[2]);


            CamIntroPath = new SplineTraj(_camRandomSpline);
        }

        /// <summary>
        /// Acts only in the intro level. In the garage menu the camera orbits the intro player,
        /// otherwise it follows the spline; either result is blended into the current camera.
        /// </summary>
        public static void UpdateIntroCamera(bool firstFrameFinished)
        {
            if (!IsIntro)
            {
                return;
            }

            Vector3 target;
            Vector3 direction;
            if (MenusBlock.IsGarage)
            {
                // The orbit position repeats every 15 seconds of game clock and the height term's
                // sine every 10 seconds.
                Vector2 pos = Melradex.Utils.MoveInCircle((float)((Time.CurrentTime / 15) % 1f));
                // The whole offset is scaled by 1.95*2*0.05 = 0.195. Its vertical part is
                // 1.5*(10+5*sin) - 10 + 20, i.e. 17.5 to 32.5, so the camera sits about 3.41 to
                // 6.34 above IntroPlayerPos.
                target = IntroPlayerPos + (Vector3.Up * (((10 + (5 * (float)Math.Sin(((float)((Time.CurrentTime / 10)) % 1) * MathHelper.TwoPi))))) * 1.5f +
                    Vector3.Down * 10  + Vector3.Up * 0.05f * 20 / 0.05f + new Vector3(pos.X, 0, pos.Y) * 20) * 1.95f * 2 * 0.05f;

                // Aims at a point 0.3 below the player (3*0.05*-2).
                Vector3 forward = (IntroPlayerPos + Vector3.UnitY * 3 * 0.05f * -2 - target);
                forward.Normalize();
                direction = forward;

                // Moving the camera 1.5 sideways along the horizontal perpendicular after the
                // direction is fixed leaves the player off the center of view.
                Vector3 orth = Vector3.Cross(Vector3.Up, forward);
                orth.Normalize();
                target += orth * 1.5f;

            }
            else
            {
                // Before the first frame is finished, elapsed is 0, so the path starts at its
                // beginning; one lap lasts 25 seconds.
                float elapsed = firstFrameFinished ? (float)(MelradexGame.gameTime.TotalGameTime.TotalSeconds - IntroStartTime) : 0;
                target = CamIntroPath.GetByRatioSmooth((elapsed / 25) % 1f);

                direction = (IntroPlayerPos - target);
                direction.Normalize();

                // A NaN look direction would turn the blend below into NaN, so it is reset to
                // forward first.
                if (float.IsNaN(MelradexGame.Instance.Camera.LookDirection.X))
                {
                    MelradexGame.Instance.Camera.Change(MelradexGame.Instance.Camera.Pos, Vector3.Forward);
                }
            }

            // Lerp(target, current, 0.9) moves the camera 10% of the way to the target per call,
            // e.g. from 0 toward 10 it goes to 1. On the first frame the ratio 0 puts it on the
            // target at once.
            float moveRatio = (firstFrameFinished) ? 0.9f : 0f;
            MelradexGame.Instance.Camera.Change(Vector3.Lerp(target, MelradexGame.Instance.Camera.Pos, moveRatio), Vector3.Lerp(direction, MelradexGame.Instance.Camera.LookDirection, moveRatio), Vector3.Up);
        }
        #endregion

        private static bool DeferredReset = false;
        public static int CurrentLevelIndex = -1;

        /// <summary>
        /// Ignored while a level is loading. The world is synchronized and its chunks disposed
        /// before LevelData.Current is cleared, because that step reads the current chunks; the
        /// load of newIndex starts last.
        /// </summary>
        public static void ChangeLevel_Serial(int newIndex)
        {
            if (LevelData.Loading)
                return;
        
            SynchronizeBeforeWorldChange_Serial(true);

            LevelData.Current = null;
            GUI.Names.ReadyToPreRender = true;
            System.GC.Collect();

            CurrentLevelIndex = newIndex;
            LevelData.Load_SetThreadedEvent(CurrentLevelIndex);
        }

        public static void SynchronizeBeforeWorldChange_Serial(bool disposeGraphicsResources)
        {
            LevelEnvironment.WaterDitheredReady = false;
            
            // The same lock the parallel update loop holds, so the block lists are never reset in
            // the middle of that loop. That loop may be waiting inside it for a GPU call queued for
            // this thread, so the queued calls are run while the lock is awaited.
            while (!System.Threading.Monitor.TryEnter(LevelData.ReLoadLock))
                MelradexGame.RunQueuedGpuCalls();
            // The finally releases ReLoadLock even if a reset throws, so the parallel loop is not
            // left blocked.
            try
            {
                SpecialBlocks.Reset_Serial();
                ParticleBlocks.Reset_Serial();
                HiderBlocks.Reset_Serial();
            }
            finally { System.Threading.Monitor.Exit(LevelData.ReLoadLock); }

            // The explosion count is zeroed under the lock on its data array.
            lock (LevelData.RecentExplosions.Data)
            {
                LevelData.RecentExplosions.Count = 0;
            }

            // When writing to the switcher, it could still be rendering (at end of frame when current is already false). When that is the case, we wait for it to finish rendering.
            ChunkRebuild.RebuildThread.ResettingWorld = true;
            // Busy-waits until no rebuild thread is still working. ResettingWorld stays set for
            // the whole wait. The rebuild threads' GPU reads and uploads are run from here meanwhile.
            do
            {
                MelradexGame.RunQueuedGpuCalls();
            }
            while (ChunkRebuild.RebuildThread.AnyThreadWorking);
            // Cleared only once no rebuild thread is working, and before ChunkRebuild is reset.
            ChunkRebuild.RebuildThread.ResettingWorld = false;

            ChunkRebuild.Reset_Serial();


            // Requires LevelData.Current to be set. Bounds come from GetLowerBound and
            // GetUpperBound, so every chunk in each dimension is visited whatever the array's
            // base.
            if (disposeGraphicsResources)
            {
                Chunk[, ,] co = LevelData.Current.Chunks;
                int upx = co.GetUpperBound(0);
                int upy = co.GetUpperBound(1);
                int upz = co.GetUpperBound(2);
                for (int x = co.GetLowerBound(0); x <= upx; x++)
                    for (int y = co.GetLowerBound(1); y <= upy; y++)
                        for (int z = co.GetLowerBound(2); z <= upz; z++)
                        {
                            co[x, y, z].DisposeGraphicResources();
                        }
            }

            Column.ForgetReferenceToData();
        }



        /// <summary>
        /// Only raises DeferredReset; the reset itself runs in UpdateSerial once loading has ended,
        /// and players are not updated until then.
        /// </summary>
        public static void ResetOnNewLevel_Parallel()
        {
            DeferredReset = true;
        }

        /// <summary>
        /// Does nothing until the level is ready for display and menus exist. Order: clock, intro
        /// camera, pending reset, local movement, network, vibration, bot game-over check, chunk
        /// rebuilds, then the signal that starts one parallel pass.
        /// </summary>
        public static void UpdateSerial(GameTime gameTime)
        {
            if (!LevelData.ReadyForDisplay || GUI.Menus == null)
            {
                return;
            }


            // The clock is refreshed first, so all the steps below read the same CurrentTime for
            // this frame.
            Time.ComputeCurrentTime();

            UpdateIntroCamera(true);

            if (DeferredReset && !LevelData.Loading)
            {
                DeferredReset = false;
                // Restarts the game clock at zero with no latency offset; the error counters are
                // cleared too, so earlier failures do not count against the new level.
                Time.ResetStartTime(0);
                Player.ResetAll_Serial();
                NetPlayer.ResetAll();
                LevelEnvironment.Reset_Serial();
                Chunk.Reset_Serial();
                BlockAudio.Reset_Serial();
                ErrorCountThreadParallel = 0;
                BlockBaseGame.ExceptionCount = 0;
            }


            // Captures the mouse in a network game outside the intro during loading, pre-game or
            // post-game, unless the previous state was Playing or the load screen is fully shown
            // (Transition 1). Also captures while bot results are or were shown, and while
            // spectating a game in play.
            bool enableMouseCapture = NetGame.IsNetworkGame && !IsIntro &&
                (NetGame.State == NetGame.StateT.Loading || NetGame.State == NetGame.StateT.PostGame || NetGame.State == NetGame.StateT.PreGame) 
                && NetGame.PreviousState != NetGame.StateT.Playing && (!LoadScreen.Enabled || LoadScreen.Transition < 1);


            enableMouseCapture |= MenusBlock.IsWatchingBotResults || MenusBlock.WasWatchingBotResults;
            enableMouseCapture |= (NetGame.State == NetGame.StateT.Playing && Player.LocalPlayer.NetPlayer.IsSpectator);

            // The first-person cam is on only without mouse capture, with the local player alive,
            // outside the intro, and once RobotSpawnCamRatio has reached 0.9.
            Tank.UpdateIsUsingFirstPersonCam(!enableMouseCapture && !Player.LocalPlayer.Movement.Dead && !IsIntro && Movement.RobotSpawnCamRatio >= 0.9f);


            MelradexGame.Debug_TimeRuler_BeginMark(timerulerSerialMovement, Color.Blue);
            // Players move only once the deferred reset has placed them in the level.
            if (!DeferredReset)
            foreach (Player p in Player.Instances)
            {
                p.UpdateSerial(enableMouseCapture);
            }
            MelradexGame.Debug_TimeRuler_EndMark(timerulerSerialMovement);

            if (Melradex.Networking.Utils.SessionOK)
            {
                // Packets are processed before remote players move, and sync info is sent last;
                // remote movement is skipped in the intro.
                NetReceive.ProcessPackets_Serial();
                if (!IsIntro)
                {
                    foreach (Player p in Player.Instances)
                    {
                        if (!p.IsTheLocalPlayer)
                        {
                            p.Movement.UpdateRemote();
                        }
                    }
                }
                NetSend.SendSyncInfo();
            }

            ManageJoyVibration();

            // An offline game whose time has run out, outside the intro and the load screen,
            // switches to the bot game-over menu and records the frame.
            if (!NetGame.IsNetworkGame && !IsIntro && !LoadScreen.Enabled && !MenusBlock.IsWatchingBotResults && NetGame.ComputeSecondsRemaining <= 0)
            {
                MenusBlock.ChangeMenu(MenusBlock.IDbotGameOver);
                MenusBlock.FirstFrameInPostBotGame = MelradexGame.CurrentFrame;
            }

            MelradexGame.Debug_TimeRuler_BeginMark(timerulerSerialChunkRebuild, Color.Green);
            ChunkRebuild.Update_Serial();
            MelradexGame.Debug_TimeRuler_EndMark(timerulerSerialChunkRebuild);

            Draws.SetTankPositionsClosestToCam();

            BlockAudio.Update();

            // Every 60th frame, starting at frame 0.
            if (MelradexGame.CurrentFrame % 60 == 0) { Utils.RandomReset(); }


            // Set last, so the parallel pass starts after this frame's serial work.
            UpdateThreadEvent.Set();
        }

        /// <summary>
        /// Left motor runs at full strength within 20 frames of a kill by the local player or
        /// during the 0.66 s after its confirmed death. Right motor runs at half strength within 15
        /// frames of a machine-gun hit or 2 frames of a non-lethal hit taken. Both ratios are 0 or
        /// 1, and nothing happens if no pad index was found.
        /// </summary>
        private static void ManageJoyVibration()
        {
            Melradex.Utils.Input input = (Melradex.Utils.Input)MelradexGame.Input;
            if (!input.PadIndexFound)
            {
                return;
            }

            float hitRatio = (MelradexGame.CurrentFrame - Movement.LastFrameLocalPlayerHitAnyoneWithMG < 15
                || MelradexGame.CurrentFrame - Movement.LastFrameLocalPlayerWasHitByNonLethalProj < 2) ? 1 : 0;

            // The death window needs DeathTimeConfirmed strictly before CurrentTime and less than
            // 0.66 s ago.
            float killRatio = (MelradexGame.CurrentFrame - Movement.LastFrameLocalPlayerKilledAnyone < 20
                || (Player.LocalPlayer.Movement.DeathTimeConfirmed < Time.CurrentTime && Time.CurrentTime - Player.LocalPlayer.Movement.DeathTimeConfirmed < 0.66f)) ? 1 : 0;

            GamePad.SetVibration(input.PlayerIndex, killRatio, hitRatio * 0.5f);
        }


        /// <summary>
        /// Failed parallel passes since the last deferred reset; more than 5 outside the intro ends
        /// any network session and loads the intro level.
        /// </summary>
        private static int ErrorCountThreadParallel = 0;
        /// <summary>
        /// Body of the worker thread: it never returns normally and blocks on UpdateThreadEvent
        /// between passes.
        /// </summary>
        public static void UpdateParallel()
        {
            while (true)
            {
                UpdateThreadEvent.WaitOne();

                UpdateParallel_OneLoop();
            }
        }

        private static void UpdateParallel_OneLoop()
        {
            try
            {
                // Held for the whole pass; SynchronizeBeforeWorldChange_Serial takes the same lock
                // before resetting the block lists used here.
                lock (LevelData.ReLoadLock)
                {
                    foreach (Player p in Player.Instances)
                    {
                        p.gun.FireWantedInput_Parallel();

                        // Death effects fire only in a pass whose frame equals the stored frame;
                        // zeroing it keeps them from repeating.
                        if (p.Movement.DeadDeferredLaunchParticles == MelradexGame.CurrentFrame)
                        {
                            p.Movement.DeadDeferredLaunchParticles = 0;

                            BlockAudio.PlaySFX(BlockAudio.SFXid.ExplosionTank, p);

                            for (int i = 0; i < 20; i++)
                            {
                                // Twenty emitters at BoundUp above the tank, each offset by a
                                // random horizontal circle direction scaled by BoundUp/3.
                                SpecialBlocks.Add_Parallel(SpecialBlocks.Vertex.NewParticleEmitter(p.Movement.StateDisplay.position + Vector3.Up * Tank.BoundUp + Utils.MoveInCircle3D_XZ(Utils.RandomRatio) * Tank.BoundUp / 3));
                            }
                            for (int i = 0; i < 20; i++)
                            {
                                // One ratio serves position and velocity, so each block starts at
                                // its circle offset and flies upward while moving opposite to that
                                // offset.
                                float ratio = Utils.RandomRatio;
                                ParticleBlocks.Add_Parallel(SpecialBlocks.Vertex.NewExplodingBlock(Point3D.ConvertFromFloat(p.Movement.StateDisplay.position + Vector3.Up * Tank.BoundUp + Utils.MoveInCircle3D_XZ(ratio) * Tank.BoundUp / 3),
                                    (Vector3.Up * 3 - Utils.MoveInCircle3D_XZ(ratio)) * Tank.BoundUp * 10, Block.Type.ExplodingParticle, ratio, 16, 0));
                            }
                        }
                    }


                    // Game time is copied, and remote projectiles fired, before the special-block
                    // update.
                    SpecialBlocks.CopyGameTimeBeforeUpdate_Parallel();
                    NetReceive.RemoteProjectiles.Fire_Parallel();

                    MelradexGame.Debug_TimeRuler_BeginMark(1, "U SB", Color.DeepPink);
                    SpecialBlocks.Update_Parallel();

                    MelradexGame.Debug_TimeRuler_EndMark(1, "U SB");

                    // Remove particles that are history (expired)
                    MelradexGame.Debug_TimeRuler_BeginMark(1, "U PARTICLES", Color.LightPink);
                    ParticleBlocks.Update_Parallel();
                    MelradexGame.Debug_TimeRuler_EndMark(1, "U PARTICLES");

                    // Raised only while the exploded blocks are being removed.
                    WorkingOnCheckDirtyChunks = true;
                    MelradexGame.Debug_TimeRuler_BeginMark(1, "REMOVE BLOCKS", Color.White);
                    foreach (Block.BlockAndColor b in BlocksDetectedExplodedToRemove)
                    {
                        ChunkRebuild.RemoveBlock_Parallel(b);
                    }
                    // Emptied after removal so the same blocks are not removed again in the next
                    // pass.
                    BlocksDetectedExplodedToRemove.Clear();

                    MelradexGame.Debug_TimeRuler_EndMark(1, "REMOVE BLOCKS");

                    WorkingOnCheckDirtyChunks = false;
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Thread was asked to shut down, normal procedure, return from function.
                return;
            }
            catch (Exception ex)
            {
                // Example: the sixth failing pass brings the count to 6, above 5, and outside the
                // intro this triggers the fallback. Each later failure triggers it again until the
                // deferred reset clears the count.
                Utils.BreakDebugger(ex);
                ErrorCountThreadParallel++;

                if (ErrorCountThreadParallel > 5 && !IsIntro)
                {
                    if (NetGame.IsNetworkGame)
                    {
                        NetGame.RequestEndSession(true);
                    }
                    LoadScreen.InitiateLoad(IntroLevelIndex);
                }
            }
        }

        public static bool WorkingOnCheckDirtyChunks = false;

        /// <summary>
        /// Drained by each parallel pass; allocated in NewChunkCopyThread.LoadContent.
        /// </summary>
        public static List<Block.BlockAndColor> BlocksDetectedExplodedToRemove;

        /// <summary>
        /// Game clock: CurrentTime is seconds of total game time since startTime, never below zero.
        /// Network corrections move startTime rather than the clock itself.
        /// </summary>
        public class Time
        {
            /// <summary>
            /// Value from the last ComputeLocalClock, as a float.
            /// </summary>
            public static float LocalClock { get { return (float)localClock; } }

            private static double startTime;
            private static double currentTime;
            private static double localClock;

            /// <summary>
            /// Makes CurrentTime begin at the estimated latency: local clock 100 and latency 0.2
            /// give startTime 99.8 and CurrentTime 0.2.
            /// </summary>
            public static void ResetStartTime(float estimatedLatency)
            {
                ComputeLocalClock();
                startTime = localClock - estimatedLatency;
                ComputeCurrentTime();
            }

            public static void ComputeCurrentTime()
            {
                ComputeLocalClock();
                // Clamped at 0, so a startTime ahead of the local clock reads as zero.
                currentTime = Math.Max(0.0, localClock - startTime);
            }

            private static void ComputeLocalClock()
            {
                localClock = MelradexGame.gameTime.TotalGameTime.TotalSeconds;
            }

            public static double CurrentTime
            {
                get { return currentTime; }
            }

            /// <summary>
            /// Shifts the clock toward the remote time plus latency by at most ten frame times per
            /// call. With a frame time of 0.02 s, remote 50 plus latency 0.1 against local 49.5
            /// gives a diff of 0.6, clamped to 0.2, so CurrentTime becomes 49.7.
            /// </summary>
            public static void AdjustFor(float remoteGameTime, float latencySeconds)
            {
                remoteGameTime += latencySeconds;
                float diff = remoteGameTime - (float)currentTime;
                diff = MathHelper.Clamp(diff, -10 * MelradexGame.FrameTimeSeconds, 10 * MelradexGame.FrameTimeSeconds);
                startTime -= diff;
                ComputeCurrentTime();
            }

            /// <summary>
            /// Same correction without the clamp, jumping straight to the remote time plus latency.
            /// </summary>
            public static void AdjustForBigDifference(float remoteGameTime, float latencySeconds)
            {
                remoteGameTime += latencySeconds;
                float diff = remoteGameTime - (float)currentTime;
                startTime -= diff;
                ComputeCurrentTime();
            }

            /// <summary>
            /// Never negative, even for a time still in the future.
            /// </summary>
            public static float TimeSince(double otherTime)
            {
                return (float)Math.Max(0, CurrentTime - otherTime);
            }
        }
    }
}
