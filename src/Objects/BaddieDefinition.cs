/*
 * Describes one enemy type read from an XML node: its body box, movement style, speed range and
 * which behaviours it may use. The constructor sets the shared XmlHelper's active node and then
 * reads each value from it.
 */
using Microsoft.Xna.Framework;
using System.Xml;
using static Undrium.Components.XmlHelper;
using static Undrium.Sprite;

namespace Undrium.Objects
{
  public class BaddieDefinition
  {
    public int Type { get; set; }
    public string AnimationType { get; set; }
    public Vector2 BodySize { get; set; }
    public Vector2 BodyOffset { get; set; }
    public SpriteMovementType MovementType { get; set; }
    public float SpeedMin { get; set; }
    public float SpeedMax { get; set; }
    public bool CanDash { get; set; }
    public bool CanPause { get; set; }
    public bool CanFollow { get; set; }

    public BaddieDefinition(XmlNode xmlDataNode)
    {
      SetActiveNode(xmlDataNode);

      Type = GetInt("Type");
      AnimationType = GetString("AnimationType");
      BodySize = GetVector2("BodySize");
      BodyOffset = GetVector2("BodyOffset");
      MovementType = (SpriteMovementType)GetEnum("MovementType", typeof(SpriteMovementType));

      // SpeedRange arrives as one vector. X becomes the minimum speed and Y the maximum, as read.
      var speedRange = GetVector2("SpeedRange");
      SpeedMin = speedRange.X;
      SpeedMax = speedRange.Y;
      CanDash = GetBool("CanDash");
      CanPause = GetBool("CanPause");
      CanFollow = GetBool("CanFollow");
    }
  }
}
