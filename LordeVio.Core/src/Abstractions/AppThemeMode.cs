/*
 * Names the two colour themes; PosSettings starts ThemeMode at Dark.
 */
namespace LordeVio.Core.Abstractions;

public enum AppThemeMode
{
    Dark,
    Light
}
