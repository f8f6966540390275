// Stand-in for two FNA-only GamePad calls that MonoGame lacks: the light bar colour and the
// trigger rumble. Both go straight to the SDL game controller that holds the player's index;
// with no such controller nothing happens and the rumble reports false.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using SDL2;

internal static class GamePadExtensions
{
    extension(GamePad)
    {
        public static void SetLightBarEXT(PlayerIndex playerIndex, Color color)
        {
            IntPtr controller = SDL.SDL_GameControllerFromPlayerIndex((int)playerIndex);
            if (controller != IntPtr.Zero)
                SDL.SDL_GameControllerSetLED(controller, color.R, color.G, color.B);
        }

        public static bool SetTriggerVibrationEXT(PlayerIndex playerIndex, float leftTrigger, float rightTrigger)
        {
            IntPtr controller = SDL.SDL_GameControllerFromPlayerIndex((int)playerIndex);
            // The rumble lasts until the next call replaces it, as the program sets it every frame.
            return controller != IntPtr.Zero
                && SDL.SDL_GameControllerRumbleTriggers(controller, (ushort)(leftTrigger * ushort.MaxValue), (ushort)(rightTrigger * ushort.MaxValue), uint.MaxValue) == 0;
        }
    }
}
