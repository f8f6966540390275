/*
 * Counts Draw calls and, whenever accumulated update time exceeds one second, publishes that count
 * as FramesPerSecond and restarts counting.
 */
using System;
using Microsoft.Xna.Framework;

internal class FrameRateCounter : DrawableGameComponent
{
        public FrameRateCounter(Game game) : base(game)
        {
                // Lets other components fetch this counter from the game services by its type.
                game.Services.AddService(typeof(FrameRateCounter), this);
        }

        public override void Draw(GameTime gameTime)
        {
                drawCalls++;
        }

        public override void Update(GameTime gameTime)
        {
                timeSinceLastFrame += gameTime.ElapsedGameTime;

                if (timeSinceLastFrame > TimeSpan.FromSeconds(1))
                {
                        // Subtracting one second keeps the overshoot, so 1.02s carries 0.02s into
                        // the next window.
                        timeSinceLastFrame -= TimeSpan.FromSeconds(1);
                        FramesPerSecond = drawCalls;
                        drawCalls = 0;
                }
        }

        public int FramesPerSecond { get; private set; } = 0;

        int drawCalls = 0;
        TimeSpan timeSinceLastFrame = TimeSpan.Zero;
}
