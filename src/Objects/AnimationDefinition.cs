/*
 * Holds one animation read from XML: the graphics sheet and frame strip to use, how frames
 * advance, and what starts it, either a tile position or a tag. The constructor points the shared
 * XmlHelper at the node with SetActiveNode, then reads each named value from it in turn.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Xml;
using static Undrium.Components.GraphicsHelper;
using static Undrium.Components.XmlHelper;

namespace Undrium.Objects
{
  public class AnimationDefinition
  {
    public string TypeID { get; set; }
    public GraphicsSheet Sheet { get; set; }
    public Vector2 TriggerTilePosition { get; set; } = Vector2.Zero;
    public string TriggerTag { get; set; } = string.Empty;
    public int TriggerTileIndex { get; set; } = -1;
    public Vector2 FramePosition { get; set; } = Vector2.Zero;
    public Vector2 FrameSize { get; set; } = Vector2.Zero;

    public int FrameCount { get; set; }
    public Direction FrameDirection { get; set; } = Direction.Horizontal;

    public List<int> AnimationSequence { get; set; }
    public AnimationSequenceType AnimationType { get; set; } = AnimationSequenceType.Repeat;

    public int AnimationSpeed { get; set; }

    public int RandomRepeatRateMin { get; set; }
    public int RandomRepeatRateMax { get; set; }

    public AnimationDefinition(XmlNode xmlDataNode)
    {
      SetActiveNode(xmlDataNode);

      TypeID = GetString("TypeID");
      Sheet = (GraphicsSheet)GetEnum("Sheet", typeof(GraphicsSheet));
      TriggerTilePosition = GetVector2("TriggerTilePosition");
      // A trigger position of (0,0) means no tile trigger, so the index stays -1. Otherwise the
      // pixel position is cut down to 8-pixel tiles and flattened row by row. For example, with a
      // map 320 wide, (20,17) gives row 2 and column 2, so the index is 2*40+2 = 82.
      if (TriggerTilePosition.X == 0f && TriggerTilePosition.Y == 0f)
      {
        TriggerTileIndex = -1;
      }
      else
      {
        TriggerTileIndex = ((int)TriggerTilePosition.Y / 8) * (MapTiles.Width / 8) + ((int)TriggerTilePosition.X / 8);
      }

      TriggerTag = GetString("TriggerTag");
      FramePosition = GetVector2("FramePosition");
      FrameSize = GetVector2("FrameSize");
      FrameCount = GetInt("FrameCount");
      FrameDirection = (Direction)GetEnum("FrameDirection", typeof(Direction));
      AnimationSequence = GetListInt("AnimationSequence");
      AnimationType = (AnimationSequenceType)GetEnum("AnimationType", typeof(AnimationSequenceType));
      AnimationSpeed = GetInt("AnimationSpeed");

      // Only the first two values are used. With fewer than two, both bounds stay 0.
      var repeatRange = GetListInt("RandomRepeatRate");
      if (repeatRange.Count >= 2)
      {
        RandomRepeatRateMin = repeatRange[0];
        RandomRepeatRateMax = repeatRange[1];
      }
    }
  }
}
