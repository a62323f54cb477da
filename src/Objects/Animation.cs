using Microsoft.Xna.Framework;
using System.Collections.Generic;
using Undrium.Components;

namespace Undrium.Objects
{
  /// <summary>
  /// One playing copy of an animation: the frame rectangles on its sheet, the sequence of frame
  /// numbers to show, and where playback is. Update moves one step along the sequence every Speed
  /// calls, in the way its Type says.
  /// </summary>
  public class Animation
  {
    private int _speedCounter;
    private int _repeatWait;
    private int _pingPongStep = 1;
    private bool _randomSinglePicked;

    public string ID { get; set; } = string.Empty;
    public List<Rectangle> FrameSet { get; private set; } = new List<Rectangle>();
    /// <summary>
    /// Frame numbers into FrameSet, in the order they are shown; FrameIndex indexes this list.
    /// </summary>
    public List<int> AnimationFrames { get; set; } = new List<int>();
    public int FrameIndex { get; set; }
    public AnimationSequenceType Type { get; set; } = AnimationSequenceType.Repeat;
    public int Speed { get; set; }
    public int RandomRepeatRateMin { get; set; }
    public int RandomRepeatRateMax { get; set; }
    /// <summary>
    /// True once a once-through sequence (Once, OnceThenDie) has shown its last frame, and for
    /// RepeatRandom while it waits before playing again.
    /// </summary>
    public bool Complete { get; private set; }

    /// <summary>
    /// Frames lie side by side on the sheet, stepping right (Horizontal) or down (Vertical) from
    /// the first one. For example, (0, 48, 24, 24, 3, Horizontal) gives frames at x 0, 24 and 48.
    /// </summary>
    public void CreateFrameSet(int x, int y, int width, int height, int frameCount, Direction direction)
    {
      FrameSet = new List<Rectangle>();
      for (int frame = 0; frame < frameCount; frame++)
      {
        if (direction == Direction.Vertical)
          FrameSet.Add(new Rectangle(x, y + frame * height, width, height));
        else
          FrameSet.Add(new Rectangle(x + frame * width, y, width, height));
      }
    }

    public void SetFrameIndex(int frameIndex)
    {
      FrameIndex = frameIndex;
    }

    public void Restart()
    {
      FrameIndex = 0;
      Complete = false;
      _speedCounter = 0;
      _repeatWait = 0;
      _pingPongStep = 1;
      _randomSinglePicked = false;
    }

    public void Update()
    {
      // RandomSingle shows one randomly chosen entry of the sequence for good.
      if (Type == AnimationSequenceType.RandomSingle && !_randomSinglePicked)
      {
        FrameIndex = Utility.GetRandomInt(0, AnimationFrames.Count - 1);
        _randomSinglePicked = true;
      }

      // RepeatRandom waits a random number of updates between runs, holding its last frame.
      if (_repeatWait > 0)
      {
        _repeatWait--;
        if (_repeatWait == 0)
          Restart();
        return;
      }

      // A speed of 0 or 1 steps on every update.
      _speedCounter++;
      if (_speedCounter < Speed)
        return;
      _speedCounter = 0;

      int lastIndex = AnimationFrames.Count - 1;
      switch (Type)
      {
        case AnimationSequenceType.Repeat:
          FrameIndex = FrameIndex >= lastIndex ? 0 : FrameIndex + 1;
          break;

        case AnimationSequenceType.PingPong:
          // Runs to the last entry, then back to the first, and so on: 0 1 2 1 0 1 2 ...
          if (lastIndex > 0)
          {
            if (FrameIndex + _pingPongStep > lastIndex || FrameIndex + _pingPongStep < 0)
              _pingPongStep = -_pingPongStep;
            FrameIndex += _pingPongStep;
          }
          break;

        case AnimationSequenceType.Random:
          FrameIndex = Utility.GetRandomInt(0, lastIndex);
          break;

        case AnimationSequenceType.Once:
        case AnimationSequenceType.OnceThenDie:
        case AnimationSequenceType.RepeatRandom:
          if (FrameIndex < lastIndex)
            FrameIndex++;
          else if (!Complete)
          {
            Complete = true;
            if (Type == AnimationSequenceType.RepeatRandom)
              _repeatWait = Utility.GetRandomInt(RandomRepeatRateMin, RandomRepeatRateMax) + 1;
          }
          break;
      }
    }
  }
}
