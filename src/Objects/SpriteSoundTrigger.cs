using Undrium.Components;

namespace Undrium.Objects
{
  /// <summary>
  /// A sound to play whenever a sprite of SpriteType reaches Frame of its animation.
  /// </summary>
  public class SpriteSoundTrigger
  {
    public string SpriteType { get; set; }
    public int Frame { get; set; }
    public SoundHelper.SFX Sound { get; set; }

    public SpriteSoundTrigger(string spriteType, int frame, SoundHelper.SFX sound)
    {
      SpriteType = spriteType;
      Frame = frame;
      Sound = sound;
    }
  }
}
