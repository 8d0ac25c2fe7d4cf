using BlockBase;
using Melradex;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

/// <summary>Menu rules, on the game's own menus.</summary>
[Collection("Game")]
public class MenuTests
{
    readonly GameFixture game;

    public MenuTests(GameFixture game) { this.game = game; }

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

    /// <summary>
    /// On MAIN (PLAY, SETTINGS, PURCHASE in trial, two separators, QUIT) the stick steps over the
    /// separators to QUIT; Back from the menu it opens returns to MAIN.
    /// </summary>
    [Fact]
    public void TheStickSkipsWhatCannotBeChosenAndBackReturnsToTheParentMenu()
    {
        game.On(() => { Guide.SimulateTrialMode = true; MenusBlock.ChangeMenu(MenusBlock.IDpressA); });
        game.Frames(12);
        game.Menus(Keys.Space);
        Assert.True(game.Select("BUTTONmainPurchase"));
        game.Menus(Keys.S);
        Assert.True(GameFixture.Selected("BUTTONmainQuit"));
        game.Menus(Keys.Space);
        Assert.Equal(MenusBlock.IDconfirmQuit, game.Menu);
        game.Menus(Keys.Back);
        Assert.Equal(MenusBlock.IDmain, game.Menu);
    }
}
