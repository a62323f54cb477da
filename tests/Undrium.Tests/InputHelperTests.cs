/*
 * Drives InputHelper with a faked keyboard. KeyboardInput.Hold sets the keys MonoGame reports as
 * down, and each RefreshState call stands for one update. The tests cover a held check against a
 * one-shot check, bindings that start from ConfigHelper and change through SetKey, and the keys
 * that may not be bound.
 */
using Microsoft.Xna.Framework.Input;
using Undrium.Components;
using Xunit;

namespace Undrium.Tests;

public class InputHelperTests
{
    private static InputHelper Refresh(InputHelper input, params Keys[] keys)
    {
        KeyboardInput.Hold(keys);
        input.RefreshState();
        return input;
    }

    [Fact]
    public void AHeldKeyCountsEveryUpdateButAOneShotCheckOnlyOnThePress()
    {
        // One update with no keys down comes first, so the Escape that follows counts as a new
        // press.
        var input = Refresh(new InputHelper());

        Refresh(input, Keys.Escape);
        // With false passed, the check is true only on the update when the key went down; the
        // default check stays true for as long as the key is held.
        Assert.True(input.CheckInput(InputType.Back, false));
        Assert.True(input.CheckInput(InputType.Back));

        Refresh(input, Keys.Escape);
        Assert.False(input.CheckInput(InputType.Back, false));
        Assert.True(input.CheckInput(InputType.Back));

        Refresh(input);
        Assert.False(input.CheckInput(InputType.Back));
    }

    [Fact]
    public void ControlsStartFromTheSettingsAndFollowARebinding()
    {
        // The binding is set in ConfigHelper before the InputHelper is created, since a new
        // InputHelper takes its controls from the settings.
        ConfigHelper.KeyboardFire1 = (int)Keys.A;
        var input = Refresh(new InputHelper(), Keys.A);
        Assert.True(input.CheckInput(InputType.KeyboardFire1));

        input.SetKey(InputType.KeyboardFire1, Keys.Space);
        Refresh(input, Keys.A);
        Assert.False(input.CheckInput(InputType.KeyboardFire1));
        Refresh(input, Keys.Space);
        Assert.True(input.CheckInput(InputType.KeyboardFire1));
        Assert.Equal(Keys.Space, input.GetKeySetting(InputType.KeyboardFire1));

        // Restores the binding other tests expect and releases every key.
        ConfigHelper.KeyboardFire1 = 90;
        Refresh(input);
    }

    [Fact]
    public void TheKeysThatLeaveMenusCannotBeBound()
    {
        var input = new InputHelper();

        Assert.False(input.IsKeyValid(Keys.Escape));
        Assert.False(input.IsKeyValid(Keys.Back));
        Assert.True(input.IsKeyValid(Keys.Q));
    }
}
