/*
 * Counts drawn frames and, for each second of game time, publishes the count as FramesPerSecond;
 * the constructor registers the instance as a game service.
 */
using System;
using Microsoft.Xna.Framework;

internal class FrameRateCounter : DrawableGameComponent
{
    private int _frames;
    private TimeSpan _elapsedTime = TimeSpan.Zero;
    
    public FrameRateCounter(Game game) : base(game)
    {
        game.Services.AddService(typeof(FrameRateCounter), this);
    }

    public override void Draw(GameTime gameTime)
    {
        _frames++;
    }

    public override void Update(GameTime gameTime)
    {
        _elapsedTime += gameTime.ElapsedGameTime;

        // A 2.5 s step runs the loop twice: the second pass stores 0, and 0.5 s carries over.
        while (_elapsedTime > TimeSpan.FromSeconds(1))
        {
            _elapsedTime -= TimeSpan.FromSeconds(1);
            FramesPerSecond = _frames;
            _frames = 0;
        }
    }

    public int FramesPerSecond { get; private set; }
}
