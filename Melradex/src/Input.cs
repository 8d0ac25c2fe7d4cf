// Keyboard map (on PC the keyboard is read as well as the bound pad; it counts as PlayerIndex.One):
//   A = Space or Enter          B = Backspace          X = X          Y = Tab (hold: scores)
//   Start = P (pause)           Back = Escape
//   Left shoulder = Q (auto-lock)                      Right shoulder = E (fire)
//   Left stick = W A S D (move, menus)                 Right stick = arrow keys (look, menus)
//   Left trigger = F (down)                            Right trigger = R (up)
// "PRESS A" binds the first device on which A is pressed: a pad, or the keyboard.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace Melradex
{
    public static partial class Utils
    {
        /// <summary>Button state of the bound device, previous and current frame.</summary>
        public class Input
        {
            public enum PressOrRelease { Press, Release }

            protected Buttons current, previous;

            public bool PadIndexFound { get; protected set; }
            public PlayerIndex PlayerIndex { get; protected set; }

            public virtual void Update(GameTime gameTime) { }

            public void UpdatePreviousStates()
            {
                previous = current;
            }

            /// <summary>Starts pad discovery again ("PRESS A").</summary>
            public void ForgetPlayerIndex()
            {
                PadIndexFound = false;
            }
        }
    }

    /// <summary>
    /// Pad and keyboard input. Until a device is bound, only A is watched on the pads and the
    /// keyboard; the first one pressed is bound and EndFindPad is called. Then every edge of a
    /// button of the bound pad or the keyboard calls the button callback.
    /// </summary>
    public class InputV3 : Utils.Input
    {
        public delegate void EndFindPadCB(GameTime gameTime);
        public delegate void ButtonActionCB(GameTime gameTime, Buttons button, Utils.Input.PressOrRelease pressOrRelease);

        static readonly Buttons[] AllButtons = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Start, Buttons.Back, Buttons.LeftShoulder, Buttons.RightShoulder,
            Buttons.LeftStick, Buttons.RightStick, Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };
        static readonly Keys[] MappedKeys = { Keys.Space, Keys.Enter, Keys.Back, Keys.X, Keys.Tab, Keys.P, Keys.Escape, Keys.Q, Keys.E };
        static readonly Buttons[] MappedButtons = { Buttons.A, Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Start, Buttons.Back, Buttons.LeftShoulder, Buttons.RightShoulder };
        const float DeadZone = 0.24f;

        public static Vector2 StickLeft { get; private set; }
        public static Vector2 StickRight { get; private set; }
        /// <summary>X = left trigger, Y = right trigger.</summary>
        public static Vector2 Triggers { get; private set; }
        /// <summary>Both sticks and the D-pad added, each axis within -1..1; Y > 0 is up.</summary>
        public static Vector2 DirectionAllSticksCombined { get; private set; }

        readonly EndFindPadCB endFindPad;
        readonly ButtonActionCB buttonAction;
        readonly bool[] aWasDown = new bool[5];

        public InputV3(EndFindPadCB endFindPad, ButtonActionCB buttonAction)
        {
            this.endFindPad = endFindPad;
            this.buttonAction = buttonAction;
            MelradexGame.Input = this;
        }

        protected virtual GamePadState ReadPad(PlayerIndex index)
        {
            return GamePad.GetState(index, GamePadDeadZone.None);
        }

        protected virtual KeyboardState ReadKeyboard()
        {
            return Keyboard.GetState();
        }

        /// <summary>A pad is looked for only while the "PRESS A" menu can be seen.</summary>
        protected virtual bool ReadyToFindPad
        {
            get { return GUI.Menus != null && MelradexGame.SplashAlmostFinished; }
        }

        public bool isPressedV3(Buttons button)
        {
            return (current & button) != 0;
        }

        public override void Update(GameTime gameTime)
        {
            KeyboardState keyboard = ReadKeyboard();
            if (!PadIndexFound)
            {
                FindPad(gameTime, keyboard);
                return;
            }
            GamePadState pad = ReadPad(PlayerIndex);
            current = KeyButtons(keyboard);
            foreach (Buttons b in AllButtons)
                if (pad.IsButtonDown(b))
                    current |= b;
            StickLeft = Clamp(pad.ThumbSticks.Left + KeyStick(keyboard, Keys.W, Keys.S, Keys.A, Keys.D));
            StickRight = Clamp(pad.ThumbSticks.Right + KeyStick(keyboard, Keys.Up, Keys.Down, Keys.Left, Keys.Right));
            Triggers = new Vector2(Math.Max(pad.Triggers.Left, keyboard.IsKeyDown(Keys.F) ? 1 : 0), Math.Max(pad.Triggers.Right, keyboard.IsKeyDown(Keys.R) ? 1 : 0));
            Vector2 dpad = new Vector2((isPressedV3(Buttons.DPadRight) ? 1 : 0) - (isPressedV3(Buttons.DPadLeft) ? 1 : 0), (isPressedV3(Buttons.DPadUp) ? 1 : 0) - (isPressedV3(Buttons.DPadDown) ? 1 : 0));
            DirectionAllSticksCombined = Vector2.Clamp(StickLeft + StickRight + dpad, -Vector2.One, Vector2.One);

            foreach (Buttons b in AllButtons)
                if (isPressedV3(b) != ((previous & b) != 0))
                    buttonAction(gameTime, b, isPressedV3(b) ? PressOrRelease.Press : PressOrRelease.Release);
            previous = current;
        }

        /// <summary>Binds the first pad, or the keyboard as pad One, on which A goes down.</summary>
        void FindPad(GameTime gameTime, KeyboardState keyboard)
        {
            current = previous = 0;
            StickLeft = StickRight = Triggers = DirectionAllSticksCombined = Vector2.Zero;
            int found = -1;
            for (int i = 0; i < aWasDown.Length; i++)
            {
                bool down = i < 4 ? ReadPad((PlayerIndex)i).IsButtonDown(Buttons.A) : (KeyButtons(keyboard) & Buttons.A) != 0;
                if (down && !aWasDown[i] && found < 0 && ReadyToFindPad)
                    found = i;
                aWasDown[i] = down;
            }
            if (found < 0)
                return;
            PlayerIndex = found < 4 ? (PlayerIndex)found : PlayerIndex.One;
            PadIndexFound = true;
            SignedInGamer.BindPad(PlayerIndex);
            // The A that bound the device is not passed on: only its release will be.
            current = previous = Buttons.A;
            endFindPad(gameTime);
        }

        static Buttons KeyButtons(KeyboardState keyboard)
        {
            Buttons pressed = 0;
            for (int i = 0; i < MappedKeys.Length; i++)
                if (keyboard.IsKeyDown(MappedKeys[i]))
                    pressed |= MappedButtons[i];
            return pressed;
        }

        static Vector2 KeyStick(KeyboardState keyboard, Keys up, Keys down, Keys left, Keys right)
        {
            return new Vector2((keyboard.IsKeyDown(right) ? 1 : 0) - (keyboard.IsKeyDown(left) ? 1 : 0), (keyboard.IsKeyDown(up) ? 1 : 0) - (keyboard.IsKeyDown(down) ? 1 : 0));
        }

        static Vector2 Clamp(Vector2 v)
        {
            return v.LengthSquared() > 1 ? Vector2.Normalize(v) : v;
        }

        /// <summary>Zeroes a stick inside the dead zone and rescales the rest to 0..1.</summary>
        public static void DeadZoneRemoval(ref Vector2 stick)
        {
            float length = stick.Length();
            stick = length <= DeadZone ? Vector2.Zero : stick * ((Math.Min(1, length) - DeadZone) / (1 - DeadZone) / length);
        }
    }
}
