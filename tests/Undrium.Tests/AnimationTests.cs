/*
 * Builds animation definitions from inline XML, then steps each animation one Update at a time and
 * records FrameIndex after each step, to show how each animation type moves through its sequence.
 * Definition fixes the sheet position, the frame size and a frame count of three, so only the
 * type, sequence, speed, random repeat range and direction change between tests. Create adds a
 * fixed type ID, and Play returns the indices it saw, in order.
 */
using System.Xml;
using Undrium.Components;
using Undrium.Objects;
using Xunit;

namespace Undrium.Tests;

public class AnimationTests
{
    private static AnimationDefinition Definition(string typeID, string type, string sequence, int speed = 1, string repeatRate = "", string direction = "Horizontal")
    {
        var xml = new XmlDocument();
        xml.LoadXml($"<Animation><TypeID>{typeID}</TypeID><Sheet>Particles</Sheet><FramePosition>8 16</FramePosition><FrameSize>4 6</FrameSize>" +
                    $"<FrameCount>3</FrameCount><FrameDirection>{direction}</FrameDirection><AnimationSequence>{sequence}</AnimationSequence>" +
                    $"<AnimationType>{type}</AnimationType><AnimationSpeed>{speed}</AnimationSpeed><RandomRepeatRate>{repeatRate}</RandomRepeatRate></Animation>");
        return new AnimationDefinition(xml.DocumentElement);
    }

    private static Animation Create(string type, string sequence, int speed = 1, string repeatRate = "")
    {
        return AnimationHelper.CreateAnimationFromDefinition(Definition("T", type, sequence, speed, repeatRate));
    }

    private static List<int> Play(Animation animation, int updates)
    {
        var frames = new List<int>();
        for (int i = 0; i < updates; i++)
        {
            animation.Update();
            frames.Add(animation.FrameIndex);
        }

        return frames;
    }

    [Fact]
    public void RepeatStepsOnceEverySpeedUpdatesAndWraps()
    {
        // At speed 2 the index moves on at updates 2, 4 and 6, wrapping from 2 back to 0 at the
        // sixth.
        Assert.Equal(new[] { 0, 1, 1, 2, 2, 0 }, Play(Create("Repeat", "0 1 2", speed: 2), 6));
    }

    [Fact]
    public void PingPongTurnsBackAtEachEnd()
    {
        // The index rises to the end, turns back to 0 and rises again, and it shows each end frame
        // only once per turn.
        Assert.Equal(new[] { 1, 2, 1, 0, 1 }, Play(Create("PingPong", "0 1 2"), 5));
    }

    [Fact]
    public void OnceHoldsItsLastFrameAndCompletes()
    {
        Animation animation = Create("Once", "0 1 2");

        // Complete stays false on reaching the last frame and is true after two more updates, with
        // the index held at 2 throughout.
        Assert.Equal(new[] { 1, 2 }, Play(animation, 2));
        Assert.False(animation.Complete);
        Assert.Equal(new[] { 2, 2 }, Play(animation, 2));
        Assert.True(animation.Complete);
    }

    [Fact]
    public void RepeatRandomWaitsWithinItsRangeThenPlaysAgain()
    {
        Animation animation = Create("RepeatRandom", "0 1", repeatRate: "3 3");

        // Two updates play the two-frame sequence through, so the animation is complete; with a
        // repeat range of 3 to 3 it stays complete for three more updates and restarts at frame 0
        // on the next one.
        Play(animation, 2);
        Assert.True(animation.Complete);
        Play(animation, 3);
        Assert.True(animation.Complete);
        Play(animation, 1);
        Assert.False(animation.Complete);
        Assert.Equal(0, animation.FrameIndex);
    }

    [Fact]
    public void StaticAndRandomSingleKeepTheirFrameWhileRandomStaysInTheSequence()
    {
        // Static never leaves the first entry, RandomSingle keeps whichever single frame it picked
        // over 30 updates, and Random changes frame but stays within indices 0 to 2.
        Assert.All(Play(Create("Static", "0 1 2"), 10), frame => Assert.Equal(0, frame));
        Assert.Single(Play(Create("RandomSingle", "0 1 2"), 30).Distinct());
        Assert.All(Play(Create("Random", "0 1 2"), 30), frame => Assert.InRange(frame, 0, 2));
    }

    [Fact]
    public void FramesStepDownTheSheetWhenVertical()
    {
        Animation animation = AnimationHelper.CreateAnimationFromDefinition(Definition("T", "Repeat", "0", direction: "Vertical"));

        // When frames run down the sheet, frame 2 sits at y = 16 + 2 × 6 = 28, using FramePosition
        // 8 16 and a frame height of 6; x stays at 8.
        Assert.Equal(new Microsoft.Xna.Framework.Rectangle(8, 28, 4, 6), animation.FrameSet[2]);
    }

    [Fact]
    public void DefinitionsWithoutATriggerTileDoNotMatchEmptyTiles()
    {
        // The XML gives no trigger tile, so a lookup with -1, the value for an empty tile, must
        // not match this definition.
        var list = new AnimationDefinitionList { Definition("A", "Repeat", "0") };

        Assert.Null(list.GetByTriggerTileIndex(-1));
        Assert.Null(list.GetByTypeID("B"));
        Assert.Same(list[0], list.GetByTypeID("A"));
    }
}
