/*
 * Checks SoundHelper's shared list of ambient sounds. Only a defined sound type is added to the
 * list, and the latest sound's progress is reported from the moment it starts until
 * UpdateAmbientSounds removes it once it has finished. The constructor stops every ambient sound,
 * so each test starts with an empty list.
 */
using Undrium.Components;
using Xunit;

namespace Undrium.Tests;

[Collection("Game")]
public class AmbientSoundTests
{
    public AmbientSoundTests(GameFixture game)
    {
        SoundHelper.StopAllAmbientSounds();
    }

    [Fact]
    public void OnlyADefinedTypePlays()
    {
        SoundHelper.PlayAmbientSound("Ambient9");
        Assert.Empty(SoundHelper.AmbientSounds);

        SoundHelper.PlayAmbientSound("Ambient1");
        Assert.Single(SoundHelper.AmbientSounds);
        SoundHelper.StopAllAmbientSounds();
    }

    [Fact]
    public void ProgressIsReportedUntilTheFinishedSoundIsRemoved()
    {
        // -1 is what is reported while the list holds no sound.
        Assert.Equal(-1, SoundHelper.AmbientSounds.GetLatestSoundProgress());

        SoundHelper.PlayAmbientSound("Ambient2");
        Assert.InRange(SoundHelper.AmbientSounds.GetLatestSoundProgress(), 0, 50);
        // The progress range widens after 100 ms because the sound is playing in real time.
        Thread.Sleep(100);
        Assert.InRange(SoundHelper.AmbientSounds.GetLatestSoundProgress(), 30, 100);

        // By 500 ms the sound has ended, and the UpdateAmbientSounds call that follows takes it
        // out of the list.
        Thread.Sleep(400);
        SoundHelper.UpdateAmbientSounds();
        Assert.Empty(SoundHelper.AmbientSounds);
        Assert.Equal(-1, SoundHelper.AmbientSounds.GetLatestSoundProgress());
    }
}
