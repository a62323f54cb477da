using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Undrium.Tests;

/// <summary>
/// Runs the real game on a thread of its own (its graphics context belongs to that thread), a
/// frame at a time when a test asks, from Load until it reaches Title.
/// </summary>
public sealed class GameFixture : IDisposable
{
    private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
    private readonly Thread _thread;
    private readonly MethodInfo _runQueuedWork = typeof(Microsoft.Xna.Framework.Game).Assembly
        .GetType("Microsoft.Xna.Framework.Threading").GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
    private Main _game;

    /// <summary>
    /// The modules the game ran through on its way to Title, in order.
    /// </summary>
    public List<ModuleBase.Modules> StartupModules { get; } = new List<ModuleBase.Modules>();

    public GameFixture()
    {
        _thread = new Thread(() =>
        {
            foreach (Action action in _work.GetConsumingEnumerable())
            {
                action();
            }
        });
        _thread.Start();

        Run(() => _game = new Main());
        Frames(600, () =>
        {
            ModuleBase.Modules current = CurrentModuleType;
            if (StartupModules.Count == 0 || StartupModules[^1] != current)
            {
                StartupModules.Add(current);
            }

            return current == ModuleBase.Modules.Title;
        });
    }

    public ModuleBase CurrentModule
    {
        get { return (ModuleBase)typeof(Main).GetField("_currentModule", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game); }
    }

    public ModuleBase.Modules CurrentModuleType
    {
        get { return Enum.Parse<ModuleBase.Modules>(CurrentModule.GetType().Name); }
    }

    /// <summary>
    /// Runs the action on the game's thread and waits for it.
    /// </summary>
    public void Run(Action action)
    {
        Exception error = null;
        using var done = new ManualResetEventSlim();
        _work.Add(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                error = ex;
            }

            done.Set();
        });
        done.Wait();
        if (error != null)
        {
            throw new Exception("Game thread failed", error);
        }
    }

    /// <summary>
    /// Runs up to count frames, stopping early once until returns true; says whether it did.
    /// </summary>
    public bool Frames(int count, Func<bool> until = null)
    {
        bool reached = false;
        Run(() =>
        {
            for (int i = 0; i < count && !reached; i++)
            {
                // One update of the fixed step for each frame, however long the last one took to draw
                _game.ResetElapsedTime();
                _game.RunOneFrame();
                // As the window's run loop does: carry out graphics work queued by other threads
                _runQueuedWork.Invoke(null, null);
                reached = until != null && until();
            }
        });

        return reached;
    }

    /// <summary>
    /// Starts a module as the game does when a module hands over to it.
    /// </summary>
    public void StartModule(ModuleBase.Modules module)
    {
        Run(() =>
        {
            CurrentModule.Terminate();
            typeof(Main).GetMethod("StartNewModule", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_game, new object[] { module });
        });
    }

    /// <summary>
    /// Holds the keys down for a few frames, then lets go for a few more.
    /// </summary>
    public void Press(params Keys[] keys)
    {
        KeyboardInput.Hold(keys);
        Frames(3);
        KeyboardInput.Hold();
        Frames(3);
    }

    /// <summary>
    /// Says whether the game has asked to end, and clears the request so that it runs on for the
    /// tests that follow.
    /// </summary>
    public bool TakeExit()
    {
        object platform = typeof(Microsoft.Xna.Framework.Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game);
        FieldInfo exiting = platform.GetType().GetField("_isExiting", BindingFlags.NonPublic | BindingFlags.Instance);
        bool exited = (int)exiting.GetValue(platform) > 0;
        exiting.SetValue(platform, 0);
        return exited;
    }

    public void Dispose()
    {
        Run(() => _game.Dispose());
        _work.CompleteAdding();
        _thread.Join();
    }
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture>
{
}

/// <summary>
/// Sets which keys MonoGame reports as down, as its window events would.
/// </summary>
public static class KeyboardInput
{
    private static readonly List<Keys> _keys = new List<Keys>();

    public static void Hold(params Keys[] keys)
    {
        typeof(Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { _keys });
        _keys.Clear();
        _keys.AddRange(keys);
    }
}
