using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Undrium;

/// <summary>Base class for each module</summary>
public abstract class ModuleBase
{
    public Game GameBase { get; set; } = null!;

    /// <summary>
    /// Explicit values keep each module's number stable if members are reordered or added.
    /// </summary>
    public enum Modules
    {
        GameLoop = 1,
        ByeBye = 2,
        Test = 3,
        Complete = 4,
        Title = 5,
        Load = 6,
        GamePrepare = 7
    }

    public enum ModuleAction
    {
        Continue,
        Goto,
        Exit,
        Test
    }

    /// <summary>
    /// Read by the caller only when Update returns Goto; it is ignored for other actions.
    /// </summary>
    public Modules TargetModule { get; set; }

    /// <summary>Module initialisation</summary>
    /// <param name="content">Content manager</param>
    public virtual void Initialise(ContentManager content)
    {
    }

    /// <summary>Module update - called once per loop between pre and post-update</summary>
    /// <param name="gameTime">Snapshot of the game timing state</param>
    public abstract ModuleAction Update(GameTime gameTime);

    /// <summary>Module draw - called once per loop between pre and post draw</summary>
    /// <param name="gameTime">Snapshot of the game timing state</param>
    public abstract void Draw(GameTime gameTime);

    /// <summary>Called when program is about to close one module and open another</summary>
    public virtual void Terminate()
    {
    }
}
