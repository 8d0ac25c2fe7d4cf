/*
 * Tests engine helpers: saving and loading through isolated storage, a spline's path through its
 * points, and the input class's pad binding and button edges. ScriptedInput replaces the keyboard
 * and pad reads with fields the test sets before each Update, so every frame's input is fully
 * scripted.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

public class EngineTests
{
    [Fact]
    public void StorageLoadsNothingWithoutASaveThenWhatWasSaved()
    {
        // A fresh name per run keeps the test from reading an earlier save; the finally block
        // deletes the file.
        string name = "EngineTests" + Guid.NewGuid().ToString("N");
        Storage.GetUserStore = IsolatedStorageFile.GetUserStoreForAssembly();
        Storage.Initialize(name);
        try
        {
            int count;
            // Load returns a buffer of the requested length, and count gives the bytes actually
            // saved, which is 0 when nothing has been saved.
            Assert.Equal(7, Storage.Load(7, out count).Length);
            Assert.Equal(0, count);
            Storage.Save(new byte[] { 9, 8, 7, 6 });
            // A 4-byte save comes back zero-padded to the requested 7 bytes.
            Assert.Equal(new byte[] { 9, 8, 7, 6, 0, 0, 0 }, Storage.Load(7, out count));
            Assert.Equal(4, count);
        }
        finally
        {
            IsolatedStorageFile.GetUserStoreForAssembly().DeleteFile(name);
        }
    }

    [Fact]
    public void SplineTrajRunsThroughItsInnerPointsFromFirstToLast()
    {
        var points = new List<Vector3> { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(10, 10, 0), new Vector3(0, 40, 0), new Vector3(5, 5, 5) };
        var spline = new SplineTraj(points);
        // At ratio 0 the path sits on the second point and at ratio 1 on the fourth, so the first
        // and last points only shape the curve.
        Assert.True(Vector3.Distance(points[1], spline.GetByRatioSmooth(0)) < 1e-3f);
        Assert.True(Vector3.Distance(points[3], spline.GetByRatioSmooth(1)) < 1e-3f);
        // Across 1001 sampled ratios, the path passes within 0.1 of the middle point.
        Assert.True(Enumerable.Range(0, 1001).Min(i => Vector3.Distance(points[2], spline.GetByRatioSmooth(i / 1000f))) < 0.1f);
    }

    class ScriptedInput : InputV3
    {
        public KeyboardState Keyboard;
        public GamePadState PadTwo;

        public ScriptedInput(EndFindPadCB endFindPad, ButtonActionCB buttonAction) : base(endFindPad, buttonAction) { }
        protected override KeyboardState ReadKeyboard() { return Keyboard; }
        /// <summary>
        /// Only pad two reports buttons, so binding must pick that index.
        /// </summary>
        protected override GamePadState ReadPad(PlayerIndex index) { return index == PlayerIndex.Two ? PadTwo : new GamePadState(); }
        protected override bool ReadyToFindPad { get { return true; } }
    }

    [Fact]
    public void PressABindsThatPadThenButtonAndKeyEdgesReachTheCallback()
    {
        int padsFound = 0;
        var actions = new List<(Buttons, Utils.Input.PressOrRelease)>();
        var input = new ScriptedInput(t => padsFound++, (t, b, p) => actions.Add((b, p)));
        input.Keyboard = new KeyboardState(Keys.Tab);
        input.Update(new GameTime());
        // A key alone binds no pad.
        Assert.False(input.PadIndexFound);

        input.PadTwo = new GamePadState(Vector2.Zero, Vector2.Zero, 0, 0, Buttons.A);
        input.Update(new GameTime());
        Assert.Equal((1, PlayerIndex.Two), (padsFound, input.PlayerIndex));
        // The A press that binds the pad does not reach the button callback.
        Assert.Empty(actions);

        input.PadTwo = new GamePadState();
        input.Keyboard = new KeyboardState(Keys.Tab, Keys.E);
        input.Update(new GameTime());
        // Once the pad is bound, the A release and two presses reach the callback in this order.
        Assert.Equal(new[] { (Buttons.A, Utils.Input.PressOrRelease.Release), (Buttons.Y, Utils.Input.PressOrRelease.Press), (Buttons.RightShoulder, Utils.Input.PressOrRelease.Press) }, actions);
        Assert.True(input.isPressedV3(Buttons.Y));
    }
}
