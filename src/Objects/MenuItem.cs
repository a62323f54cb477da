/*
 * Pairs an integer command with the description text shown for one menu option.
 */
namespace Undrium.Objects;

public class MenuItem
{
    public int Command { get; private set; }
    public string Description { get; private set; }

    public MenuItem(int command, string description)
    {
        Command = command;
        Description = description;
    }
}
