/*
 * Two-value choice between a light and a dark theme.
 */
namespace AutoBak2.Theme
{
    public enum ThemeMode
    {
        Light,
        Dark
    }
}
