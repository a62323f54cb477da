using System.Xml;
using Undrium.Components;
using static Undrium.Components.XmlHelper;

namespace Undrium.Objects
{
  /// <summary>
  /// One type of ambient sound from Data/AmbientSound.xml: its type ID ("Ambient" and a number)
  /// and the sound effect it plays.
  /// </summary>
  public class AmbientSoundDefinition
  {
    public string TypeID { get; set; }
    public SoundHelper.SFX Sound { get; set; }

    public AmbientSoundDefinition(XmlNode xmlDataNode)
    {
      SetActiveNode(xmlDataNode);

      TypeID = GetString("TypeID");
      Sound = (SoundHelper.SFX)GetEnum("Sound", typeof(SoundHelper.SFX));
    }
  }
}
