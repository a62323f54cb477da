/*
 * Stack of menus whose last entry is the current one; GoForward resets and pushes a menu, GoBack
 * pops it.
 */
using System.Collections.Generic;

namespace Undrium.Objects;

public class MenuList : List<Menu>
{
    public Menu Current => this[Count - 1];
    public int CurrentOption => Current.CurrentOption;

    public void GoForward(Menu newMenu)
    {
        newMenu.Reset();
        Add(newMenu);
    }

    public void GoBack()
    {
        RemoveAt(Count - 1);
    }
}
