/*
 * Drives each computer-controlled tank by writing its move and look inputs every frame. A Bot
 * wraps one Player: UpdateBotInput picks or keeps a target through FindClosestTarget, aims at a
 * predicted and jittered target position, fires when the aim is close enough, and steers toward or
 * around the target. Cheap steps run every frame, and heavier ones (stuck detection, target
 * search, line-of-sight test, movement choice) run on every 60th frame or on this bot's own slot
 * in the frame cycle. Static fields hold settings shared by all bots, such as the hardcore mode
 * and the local player's latest spawn time.
 */
using Melradex;
using Microsoft.Xna.Framework;
using BlockData;
using Vertex = BlockBase.SpecialBlocks.Vertex;

namespace BlockBase
{
    public class Bot
    {
        /// <summary>
        /// When true, FindClosestTarget returns the local player outside the intro once a loadout
        /// is chosen, ignoring distance.
        /// </summary>
        public static bool SuperHardcorePlayerVersusBots = false;

        /// <summary>
        /// Each bot does its heavy work one frame in this many, offset by its player index.
        /// </summary>
        private const int frameInterval = 8;

        public static int Count = 3;

        static readonly string defaultName = "CPU";
        static readonly string[] names = new string[] { "KASPAROV", "TESLA", "EDISON", "WOLFGANG", "PASCAL", "EINSTEIN", "CARMACK" };
        /// <summary>
        /// Player index 1 maps to the first name and index 7 to the last; index 8 or above gets the
        /// default name.
        /// </summary>
        public static string Name(int playerIndex)
        {
            if (playerIndex - 1 >= names.Length)
                return defaultName;

            return names[playerIndex - 1];
        }

        private readonly Player player;
        /// <summary>
        /// Range inside which the bot circles the target instead of driving at it.
        /// </summary>
        private readonly float preferredDistance;

        private Player target = null;
        private Gun.Type gun;
        private Vector3 previousPosForStuckDetection;

        /// <summary>
        /// Random aim offset, renewed every 60 frames, so bots do not hit perfectly.
        /// </summary>
        Vector3 ErrorInTargetPos = Vector3.Zero;
        bool canSeePlayer = true;
        /// <summary>
        /// Picks the strafe direction when circling: true strafes with X = 1, false with X = -1.
        /// </summary>
        bool turnSens = true;
        Vector3 previousPosition;
        /// <summary>
        /// Frame before which the regular closest-target search is held off, set after a stuck bot
        /// picks a random target.
        /// </summary>
        int dontSearchNewTargetUntilFrame = 0;

        /// <summary>
        /// Start of the 5 second grace after the local player respawns, during which bots do not
        /// fire at them.
        /// </summary>
        public static double LocalPlayerLatestSpawnTime = 0.0;

        public Bot(Player player)
        {
            this.player = player;
            this.turnSens = Utils.RandomBool;
            // Higher indices keep farther away: an index at half of MaxPlayers gives Lerp = 2500,
            // times 0.05 = 125, while index 0 gives 50.
            preferredDistance = MathHelper.Lerp(1000, 4000, player.Index * 1f / Player.MaxPlayers) * 0.05f;
        }

        /// <summary>
        /// Picks randomly until the gun is the mortar or the player's loadout choice, so only those two
        /// are ever held.
        /// </summary>
        public void SwitchGun()
        {
            do
            {
                this.gun = (Gun.Type)(Utils.Random.Next(5));
            }
            while (this.gun != Gun.Type.Mortar && this.gun != this.player.LoadOutChoice);
        }

        /// <summary>
        /// Returns the speed used to lead a moving target; guns without a case here fall back to 1.
        /// </summary>
        public static float ProjectileSpeed(Gun.Type gunParameter)
        {
            switch (gunParameter)
            {
                case Gun.Type.MG: return Vertex.Speeds[(int)Vertex.Type.MachineGunProjectile];
                case Gun.Type.Mortar: return Vertex.Speeds[(int)Vertex.Type.CannonProjectile];
                case Gun.Type.Shotgun: return Vertex.Speeds[(int)Vertex.Type.ShotgunProjectile];
            }
            return 1;
        }

        public void ChooseLoadout(int loadoutIndex)
        {
            this.player.loadoutChoiceIndex = loadoutIndex;
        }

        /// <summary>
        /// Called once per frame per bot; clears both inputs and returns while the player is
        /// disabled, a load transition runs, or a menu other than loadout choice or the intro is
        /// shown.
        /// </summary>
        public void UpdateBotInput()
        {
            if (!player.NetPlayer.Enabled || LoadScreen.Transition > 0 || GUI.Menus.Enabled && !MenusBlock.IsChoosingLoadout && !Updates.IsIntro)
            {
                this.player.Movement.inputMove = Vector2.Zero;
                this.player.Movement.inputLook = Vector2.Zero;
                return;
            }

            if (target == null || target.Movement.Dead)
                FindClosestTarget();

            if (target == null)
            {
                this.player.Movement.inputMove = Vector2.Zero;
                this.player.Movement.inputLook = Vector2.Zero;
                return;
            }

            // Aim runs from the cannon exit toward the target's center, not from the tank
            // position.
            var from = player.Movement.CannonExitPos;
            var to = Tank.CenterPosOf(target);

            // predict next position of target
            if (gun != Gun.Type.Railgun)
                to += (target.Movement.StateSimulation.velocity / MelradexGame.FrameTimeSeconds)
                    * Vector3.Distance(from, to) // time to travel that distance with constant speed
                    / ProjectileSpeed(gun);

            // add some error to the target position
            to += ErrorInTargetPos;

            var dif = to - from;
            if (dif == Vector3.Zero)
                return;

            // Projects the aim direction into the gun's own frame, so X and Y are the sideways and
            // vertical aim error; any exception here skips the rest of the frame.
            var dirInTankSpace = Vector3.Zero;

            try
            {
                dirInTankSpace = Vector3.Transform(
                    Vector3.Normalize(dif),
                    Matrix.Invert(player.Movement.StateSimulation.orientationGuns));
            }
            catch (System.Exception)
            {
                return;
            }

            // Scaling by 30 makes small angle errors give strong turn input; the result is clamped
            // to length 1.
            player.Movement.inputLook = new Vector2(dirInTankSpace.X , dirInTankSpace.Y) * 30.0f;
            float length = player.Movement.inputLook.Length();
            if (length > 1)
                player.Movement.inputLook /= length;

            // fire to after some time
            if (player.gun.type != gun)
                player.gun.Switch(true);

            else if (canSeePlayer && player.gun.type != Gun.Type.Builder && !target.Movement.Dead)
            {
                // Look input still being large means the aim is off; against the local player the
                // aim must be much tighter (0.3) than against other bots (0.9).
                if (player.Movement.inputLook.Length() < (target.IsTheLocalPlayer ? 0.3f : 0.9f))
                    if (Movement.BotFireEnabled)
                        if (!target.IsTheLocalPlayer || Updates.Time.TimeSince(LocalPlayerLatestSpawnTime) > 5.0)
                            player.gun.Shoot_Serial();
            }

            if (!Movement.BotEnabled)
                return;

            if (MelradexGame.CurrentFrame % 15 == 0)
                this.previousPosForStuckDetection = player.Movement.StateSimulation.position;

            // Once per 60 frames: renew the aim error and check whether the tank has moved at
            // least 4 units horizontally since the last check.
            if (MelradexGame.CurrentFrame % 60 == 0)
            {
                // change target position error, every second
                ErrorInTargetPos = new Vector3(
                    (Utils.RandomRatio - 0.5f) * 2,
                    (Utils.RandomRatio - 0.5f) * 2,
                    (Utils.RandomRatio - 0.5f) * 2)
                    * Utils.RandomRatio * 10;
                Vector3 current = player.Movement.StateSimulation.position;
                current.Y = 0;

                if (Vector3.Distance(current, previousPosition) < 4)
                {
                    int previousTargetIndex = target.Index;
                    // Up to six random picks seeking another enabled player that is not this bot
                    // or the previous target and, during the intro, not the local player; if none
                    // fits, the last pick is kept.
                    for (int p = 0; p <= 5; p++)
                    {
                        target = Player.Instances[Utils.Random.Next(Player.MaxPlayers)];
                        if (target.Index != player.Index && target.NetPlayer.Enabled && (!Updates.IsIntro || !target.IsTheLocalPlayer) && target.Index != previousTargetIndex)
                            break;
                    }
                    dontSearchNewTargetUntilFrame = MelradexGame.CurrentFrame + 90;
                }

                previousPosition = current;
            }

            // choose the correct frame - limit the amount of cpu needed to find the next target
            if (MelradexGame.CurrentFrame % frameInterval != player.Index % frameInterval)
                return;

            // is there a closer target?
            if (target.Movement.Dead || target == null || (MelradexGame.CurrentFrame / frameInterval) % frameInterval == 0)
                if (MelradexGame.CurrentFrame > dontSearchNewTargetUntilFrame)
                    FindClosestTarget();

            // test if the straight path between the gun and target is blocked by chunks
            this.canSeePlayer = true;
            // Samples the line from 10% of the way out to just under the target in steps of 1/30,
            // stopping at the first solid block.
            for (var progress = 0.1f; this.canSeePlayer && progress < 1; progress += 1f / 30)
                this.canSeePlayer = !LevelData.Current.IsSolid(Point3D.ConvertFromFloat(Vector3.Lerp(from, to, progress)));

            float distanceToTarget = dif.Length();
            if (distanceToTarget <= 0)
            {
                this.player.Movement.inputMove = Vector2.Zero;
                return;
            }

            // On average one switch per 200 of this bot's work slots.
            if (Utils.OneChanceOutOf(200))
                this.SwitchGun();

            Vector2 final = Vector2.Zero;
            // A visible target inside the preferred range is circled by strafing; otherwise the
            // bot drives forward, always at half input.
            if (distanceToTarget < preferredDistance && this.canSeePlayer)
                final.X = this.turnSens ? 1 : -1;
            else
                final.Y = 1;

            this.player.Movement.inputMove = final * 0.5f;
        }

        /// <summary>
        /// Keeps the current target unchanged when no player qualifies.
        /// </summary>
        void FindClosestTarget()
        {
            bool localPlayerChoosingLoadout = !Player.LocalPlayer.LoadOutIsChosen;

            if (SuperHardcorePlayerVersusBots && !Updates.IsIntro && !localPlayerChoosingLoadout)
            {
                target = Player.LocalPlayer;
                return;
            }

            // Starting at the level's horizontal diagonal bounds the search, so only players
            // nearer than that can be chosen.
            var minDistance =
                new Vector2(LevelData.Current.Size.X, LevelData.Current.Size.Z).Length();

            foreach (Player current in Player.Instances)
                if (current.Index != this.player.Index && !current.Movement.Dead && current.NetPlayer.Enabled)
                    if (Updates.IsIntro ? !current.IsTheLocalPlayer : true)
                        if (!current.IsTheLocalPlayer || !localPlayerChoosingLoadout)
                        {
                            float dist = Vector3.Distance(this.player.Movement.StateSimulation.position, current.Movement.StateSimulation.position);
                            if (dist < minDistance)
                            {
                                minDistance = dist;
                                target = current;
                            }
                        }
        }
    }
}
