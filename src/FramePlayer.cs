/*
 * Plays a clip of timed Frame2 entries: Update moves a position counter forward in 60 ms steps
 * scaled by TimeScale, sending audio cues and raising FrameStarted for each active frame, and Draw
 * paints the background and each active frame's sprite or black mask. The active frames are those
 * whose time span contains Position; EnumerateFrames finds them, and Update, Draw and disposal all
 * loop over it. Frames, Header, Renderer and Background are public fields that the caller sets
 * before playback. After disposal, enumeration, Update and Draw throw ObjectDisposedException.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System;
using System.Collections;
using System.Collections.Generic;

class FramePlayer : IEnumerable<Frame2>, IDisposable
{
    private readonly Texture2D _pixel;
    private readonly AudioManager _audioManager;
    private readonly ContentLoader2 _contentLoader;
    
    private float _elapsed;
    /// <summary>
    /// Milliseconds of scaled game time per tick; each tick moves Position forward by Header.Speed.
    /// </summary>
    private readonly float _frameInterval = 60.0f;
    
    private float _timeScale = 1f;
    
    private bool _isDisposed = false;
    
    public bool IsDisposed
    {
        get
        {
            return _isDisposed;
        }
        private set
        {
            _isDisposed = value;
        }
    }

    public Action<Frame2> FrameDrawn;
    
    public Action<Frame2> FrameStarted;
    
    private int _position;
    
    public bool IsFinished;
    
    public ClipInfo Header;
    
    public SpriteAnimator Renderer;
    
    public Texture2D Background;
    
    public Frame2[] Frames;
    
    private string _assetName;

    public FramePlayer(Game game)
    {
        _audioManager = (AudioManager)game.Services.GetService(typeof(AudioManager));
        _contentLoader = (ContentLoader2)game.Services.GetService(typeof(ContentLoader2));
        // A 1x1 black texture that Draw stretches to paint MaskBackground rectangles.
        _pixel = new Texture2D(game.GraphicsDevice, 1, 1);
        _pixel.SetData(new Color[] { Color.Black });
    }

    public void Dispose()
    {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }

    ~FramePlayer()
    {
        Dispose2(false);
    }

    protected virtual void Dispose2(bool disposing)
    {
        if (IsDisposed)
        {
            return;
        }

        // Managed cleanup runs only on an explicit Dispose; the finalizer path only marks the
        // object as disposed.
        if (disposing)
        {
            _contentLoader._WbA(Renderer);
            _contentLoader._WbA(Background);

            // This must run before IsDisposed is set, because enumeration throws after that; only
            // sounds of frames active at the current position are paused.
            foreach (Frame2 item in this)
            {
                if (item.Type == Frame2.FrameTypes.Audio)
                {
                    _audioManager.PauseSound(item.CueId);
                }
            }

            // Resets the entries to default values but keeps the array and its length.
            Array.Clear(Frames, 0, Frames.Length);

            if (_pixel != null)
            {
                _pixel.Dispose();
            }
        }

        IsDisposed = true;
    }

    public IEnumerator<Frame2> GetEnumerator()
    {
        return EnumerateFrames().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public IEnumerable<Frame2> EnumerateFrames()
    {
        if (IsDisposed)
        {
            throw new ObjectDisposedException(AssetName);
        }

        foreach (Frame2 frame in Frames)
        {
            // Half-open span: a frame with StartTime 10 and Duration 5 is active for positions 10
            // through 14.
            if (Position >= frame.StartTime && Position < frame.StartTime + frame.Duration)
            {
                yield return frame;
            }
        }
    }

    public void Update(GameTime gameTime)
    {
        if (IsDisposed)
        {
            throw new ObjectDisposedException(AssetName);
        }

        if (IsFinished)
        {
            return;
        }

        // Example: at TimeScale 1 and 16 ms per game update, _elapsed reaches 64 after four
        // updates; one tick fires and 4 ms carry over.
        _elapsed += TimeScale * gameTime.ElapsedGameTime.Milliseconds;
        
        if (_elapsed >= _frameInterval)
        {
            // At most one tick runs per Update call; any extra time stays in _elapsed and is used
            // on later calls.
            _elapsed -= _frameInterval;
            
            foreach (Frame2 item in this)
            {
                if (item.Type == Frame2.FrameTypes.StopAudio)
                {
                    _audioManager.StopSound(item.CueId);
                }
                else if (item.Type == Frame2.FrameTypes.Audio)
                {
                    _audioManager.PlaySound(item.CueId);
                }

                // Raised for every active frame on each tick, after its sound command.
                FrameStarted?.Invoke(item);
            }
            
            // Playback ends when the next step would reach Duration: with Duration 100 and Speed
            // 30, ticks run at 0, 30, 60 and 90, and then 90 + 30 >= 100 sets IsFinished, so
            // Position stays at 90.
            if (Position + Header.Speed >= Duration)
            {
                IsFinished = true;
                
                return;
            }

            Position += Header.Speed;
        }
    }

    public void Draw(DrawContext context, Vector2 position, Rectangle bounds)
    {
        if (IsDisposed)
        {
            throw new ObjectDisposedException(AssetName);
        }
        
        if (Background != null)
        {
            context.Draw(Background, position, Color.White);
        }
        
        foreach (Frame2 item in this)
        {
            switch (item.Type)
            {
                // These four types are drawn the same way; any other type except MaskBackground
                // draws nothing.
                case Frame2.FrameTypes.Unknown2:
                case Frame2.FrameTypes.Graphic:
                case Frame2.FrameTypes.Partial:
                case Frame2.FrameTypes.Repeat:
                    // StartIndex is set for each frame, so the shared renderer draws that frame's
                    // own sprite index at its offset.
                    Renderer.StartIndex = item.CueId;
                    Renderer.DrawAt(context, new Vector2(position.X + item.OffsetX, position.Y + item.OffsetY), bounds);
                    FrameDrawn?.Invoke(item);
                    break;

                case Frame2.FrameTypes.MaskBackground:
                    // The rectangle starts at the frame's offset, is as wide as bounds and reaches
                    // down to bounds.Bottom: with position.Y 50, OffsetY 10 and Bottom 200, its
                    // height is 140.
                    context.Draw(_pixel, new Rectangle((int)position.X + item.OffsetX, (int)position.Y + item.OffsetY, bounds.Width, bounds.Bottom - ((int)position.Y + item.OffsetY)), Color.Black);
                    break;
            }
        }
    }

    public float TimeScale
    {
        get
        {
            return _timeScale;
        }
        set
        {
            _timeScale = value;
        }
    }
    
    public int Position
    {
        get
        {
            return _position;
        }
        set
        {
            _position = value;
        }
    }
    
    public int Duration
    {
        get
        {
            // Taken from the last entry only, e.g. last StartTime 90 with Duration 10 gives 100;
            // an empty Frames array throws here.
            return Frames[Frames.Length - 1].StartTime + Frames[Frames.Length - 1].Duration;
        }
    }
    
    public string AssetName
    {
        get
        {
            return _assetName;
        }
        set
        {
            _assetName = value;
        }
    }

    public override string ToString()
    {
        string yj = AssetName;
        if (yj == null)
        {
            return "";
        }
        return yj;
    }
}
