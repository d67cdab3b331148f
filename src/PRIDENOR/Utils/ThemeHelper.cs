/*
 * Sets a window's Mode and its Dark flag together, so the two agree after this call.
 */
using AntdUI;

namespace PRIDENOR.Utils
{
    public static class ThemeHelper
    {
        public static void SetColorMode(Window window, bool isLight)
        {
            window.Mode = isLight ? TAMode.Light : TAMode.Dark;
            window.Dark = !isLight;
        }
    }
}
