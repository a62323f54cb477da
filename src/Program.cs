using System;
using System.IO;
using Undrium.Components;

namespace Undrium;

public static class Program
{
    /// <summary>
    /// An optional first argument names the module to start with (a ModuleBase.Modules name, such
    /// as Test); without it the game starts with Load.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length > 0 && Enum.TryParse(args[0], out ModuleBase.Modules startModule))
        {
            global::Undrium.Main.StartModule = startModule;
        }

        using (var game = new global::Undrium.Main())
        {
            game.Run();
        }
    }

    /// <summary>
    /// Appends the error to the day's error log in the log folder.
    /// </summary>
    public static void ReportError(string message, string details)
    {
        string logFile = Path.Combine(FileHelper.GetLogFolder(), FileHelper.GetDateStampedFilename("Error.log"));

        File.AppendAllText(logFile, $"{DateTime.Now}: {message}\n{details}\n\n");
    }
}
