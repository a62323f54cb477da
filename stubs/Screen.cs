// Stand-in for System.Windows.Forms.Screen, which has no assembly for .NET on Linux. It holds only
// the members GraphicsHelper calls (AllScreens, Bounds, WorkingArea), read from SDL2's display
// functions in the libSDL2 that MonoGame already loads and initialises.
using System.Drawing;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public class Screen
{
    private const string SDL = "libSDL2-2.0.so.0";

    [StructLayout(LayoutKind.Sequential)]
    private struct SDL_Rect
    {
        public int X, Y, W, H;
    }

    [DllImport(SDL)]
    private static extern int SDL_GetNumVideoDisplays();

    [DllImport(SDL)]
    private static extern int SDL_GetDisplayBounds(int displayIndex, out SDL_Rect rect);

    [DllImport(SDL)]
    private static extern int SDL_GetDisplayUsableBounds(int displayIndex, out SDL_Rect rect);

    public Rectangle Bounds { get; private set; }
    public Rectangle WorkingArea { get; private set; }

    /// <summary>
    /// One entry per display that SDL reports, in SDL's display order.
    /// </summary>
    public static Screen[] AllScreens
    {
        get
        {
            var screens = new List<Screen>();
            for (int i = 0; i < SDL_GetNumVideoDisplays(); i++)
            {
                SDL_GetDisplayBounds(i, out SDL_Rect bounds);
                SDL_GetDisplayUsableBounds(i, out SDL_Rect usable);
                screens.Add(new Screen
                {
                    Bounds = new Rectangle(bounds.X, bounds.Y, bounds.W, bounds.H),
                    WorkingArea = new Rectangle(usable.X, usable.Y, usable.W, usable.H)
                });
            }

            return screens.ToArray();
        }
    }
}
