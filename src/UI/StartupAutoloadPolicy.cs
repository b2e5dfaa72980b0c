using System.Windows.Input;

namespace Valravan.Welvoria.UI;

/// <summary>
/// SHIFT nedtryckt vid start hoppar över den automatiska inläsningen av senast öppnade fil.
/// </summary>
public static class StartupAutoloadPolicy
{
    public static bool ShouldSkipAutoload()
        => Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
}
