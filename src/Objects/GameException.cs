/*
 * An exception carrying extra text in ExtraInfo. The base message stays the default.
 */
using System;

namespace Undrium.Objects
{
  public class GameException : Exception
  {
    public string ExtraInfo { get; set; }

    public GameException(string extraInfo)
    {
      ExtraInfo = extraInfo;
    }
  }
}
