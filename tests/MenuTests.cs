using System.Collections.Generic;
using BlockBase;
using Melradex;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

/// <summary>Menu rules that run without a window; they share the game's static menu state.</summary>
[Collection("Game")]
public class MenuTests
{
    class KeyboardInput : InputV3
    {
        public KeyboardState Keys;
        public KeyboardInput() : base(t => { }, (t, b, p) => { }) { }
        protected override KeyboardState ReadKeyboard() { return Keys; }
        protected override GamePadState ReadPad(PlayerIndex index) { return new GamePadState(); }
        protected override bool ReadyToFindPad { get { return true; } }
    }

    /// <summary>A window-less menu GUI whose transitions reach every button ID made here.</summary>
    class MenusWithoutTexture : GUI
    {
        public MenusWithoutTexture() : base(null, "GUImenus", 0.1f, false) { }

        public override List<Vertex> BuildVertices()
        {
            var vertices = new List<Vertex>();
            new Item(vertices, 999, Vector2.Zero, Vector2.One, 0, 0);
            return vertices;
        }
    }

    [Fact]
    public void UpdateTransitionStepsTowardItsTargetWithinZeroAndOne()
    {
        bool show = true, hide = false;
        float value = 0.9f, speed = 0.25f;
        GUI.UpdateTransition(ref show, ref value, ref speed);
        Assert.Equal(1f, value);
        GUI.UpdateTransition(ref hide, ref value, ref speed);
        Assert.Equal(0.75f, value);
        value = 0.1f;
        GUI.UpdateTransition(ref hide, ref value, ref speed);
        Assert.Equal(0f, value);
    }

    [Fact]
    public void TheStickSkipsWhatCannotBeChosenAndBackReturnsToTheParentMenu()
    {
        GUI.Menus = new MenusWithoutTexture();
        var input = new KeyboardInput { Keys = new KeyboardState(Keys.Space) };
        input.Update(new GameTime());
        input.Keys = new KeyboardState(Keys.Down);
        input.Update(new GameTime());

        // The first menu may take ID 0, which every menu ID not yet built by PreLoad still holds.
        int unused, parentID, childID, first, second;
        new MenusBlock.Menu(out unused, -1, new List<MenusBlock.Button> { MenusBlock.Button.Label("ZERO") });
        var parent = new MenusBlock.Menu(out parentID, -1, new List<MenusBlock.Button> { MenusBlock.Button.Label("PARENT") });
        var child = new MenusBlock.Menu(out childID, parentID, new List<MenusBlock.Button>
        {
            MenusBlock.Button.Label("CHILD"), MenusBlock.Button.Separator,
            new MenusBlock.Button("FIRST", out first), MenusBlock.Button.Label("NOTE"), new MenusBlock.Button("SECOND", out second)
        });
        Assert.True(child.IsSelectionID(first));

        MenusBlock.ChangeMenu(childID);
        Assert.Same(child, MenusBlock.CurrentMenu);
        Assert.True(GUI.Menus.Enabled);

        // The stick moves on only once the highlight of the chosen button has settled.
        child.UpdateInputDir();
        Assert.True(child.IsSelectionID(first));
        GUI.Menus.Transitions[first].X = 1;
        child.UpdateInputDir();
        Assert.True(child.IsSelectionID(second));

        child.Back();
        Assert.Same(parent, MenusBlock.CurrentMenu);
    }
}
