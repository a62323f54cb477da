using Microsoft.Xna.Framework;

namespace Undrium.Objects;

/// <summary>
/// Represents a collection of <see cref="SceneryAnimation"/> objects.
/// </summary>
/// <remarks>This class is used to manage and manipulate multiple <see cref="SceneryAnimation"/> instances.</remarks>
public class SceneryAnimationList : List<SceneryAnimation>
{
}
