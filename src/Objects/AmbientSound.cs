using Microsoft.Xna.Framework.Audio;
using System;
using System.Diagnostics;
using Undrium.Components;

namespace Undrium.Objects
{
  /// <summary>
  /// One ambient sound playing at the ambient volume, from when it is created until it ends or is
  /// stopped.
  /// </summary>
  public class AmbientSound
  {
    private SoundEffectInstance _instance;
    private TimeSpan _duration;
    private Stopwatch _playTime = Stopwatch.StartNew();

    public bool Finished
    {
      get { return _instance.State == SoundState.Stopped; }
    }

    /// <summary>
    /// How much of the sound has played, from 0 to 100 percent.
    /// </summary>
    public int Progress
    {
      get { return (int)Math.Min(100, _playTime.Elapsed.TotalMilliseconds * 100 / _duration.TotalMilliseconds); }
    }

    public AmbientSound(SoundEffectInstance instance, SoundHelper.SFX sound, AmbientSoundDefinition definition)
    {
      _instance = instance;
      _duration = SoundHelper.GetDuration(sound);

      _instance.Volume = SoundHelper.AmbientVolume / 100f;
      _instance.Play();
    }

    /// <summary>
    /// Follows changes to the ambient volume while the sound plays.
    /// </summary>
    public void Update()
    {
      _instance.Volume = SoundHelper.AmbientVolume / 100f;
    }

    public void Stop()
    {
      _instance.Stop();
    }
  }
}
