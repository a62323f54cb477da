using System.Collections.Generic;

namespace Undrium.Objects;

/// <summary>
/// Items must hold at least one entry; CurrentOptionCommand and CurrentOptionDescription index into
/// it directly.
/// </summary>
public class Menu
{
    public string ID { get; private set; }
    public List<MenuItem> Items { get; private set; }

    public int CurrentOption { get; private set; }
    public int CurrentOptionCommand => Items[CurrentOption].Command;
    public string CurrentOptionDescription => Items[CurrentOption].Description;

    public Menu(string id, List<MenuItem> items)
    {
        ID = id;
        Items = items;
    }

    /// <summary>
    /// Resets the menu to the first option.
    /// </summary>
    public void Reset()
    {
        CurrentOption = 0;
    }

    /// <summary>
    /// Changes to the next option, looping back to the first option if the current option is the last one.
    /// </summary>
    public void NextOption()
    {
        // With an empty item list the index becomes 1 and then never wraps.
        CurrentOption++;
        if (CurrentOption == Items.Count)
            CurrentOption = 0;
    }

    /// <summary>
    /// Changes to the previous option, looping back to the last option if the current option is the first one.
    /// </summary>
    public void PreviousOption()
    {
        // With an empty item list this wraps to -1 and stays invalid.
        CurrentOption--;
        if (CurrentOption == -1)
            CurrentOption = Items.Count - 1;
    }
}
