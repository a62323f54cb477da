using System.Collections.Generic;

namespace Undrium.Objects
{
  public class AmbientSoundList : List<AmbientSound>
  {
    /// <summary>
    /// How far the most recently started sound has played, as a percentage, or -1 when none is
    /// playing.
    /// </summary>
    public int GetLatestSoundProgress()
    {
      return Count == 0 ? -1 : this[Count - 1].Progress;
    }
  }
}
