/*
 * Plays a timed sequence of frames. Update advances an internal clock in fixed ticks, firing
 * sounds and FrameAdvanced for the frames active at CurrentTime, and Draw renders those same
 * frames through Renderer or as a black mask. Both use the enumerator, which filters Frames by
 * CurrentTime. Definition.Step sets how far each tick moves the clock, and disposal unloads the
 * assets and pauses active sounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

#nullable disable
internal class AnimationPlayer : IDisposable, IEnumerable<Frame>
{
  private readonly Texture2D _blackPixel;
  private readonly AudioManager _audioManager;
  private readonly AssetLoader _assetLoader;
  private float _elapsed;
  private bool _isDisposed;
  public Action<Frame> FrameDrawn;
  public Action<Frame> FrameAdvanced;
  private int _currentTime;
  public bool Finished;
  public SequenceDefinition Definition;
  public SpriteAnimation Renderer;
  public Texture2D SpriteSheet;
  public Frame[] Frames;
  private string _name;
  /// <summary>
  /// Milliseconds of scaled game time per tick; Update moves CurrentTime on each time _elapsed
  /// reaches this.
  /// </summary>
  private readonly float _frameInterval = 60f;
  private float _playbackSpeed = 1f;

  public AnimationPlayer(Game game)
  {
    this._audioManager = (AudioManager) game.Services.GetService(typeof (AudioManager));
    this._assetLoader = (AssetLoader) game.Services.GetService(typeof (AssetLoader));
    // A 1x1 black texture that Draw stretches to mask regions for MaskBackground frames.
    this._blackPixel = new Texture2D(game.GraphicsDevice, 1, 1);
    this._blackPixel.SetData<Color>(new Color[1]{ Color.Black });
  }

  public void Dispose()
  {
    this.Dispose5(true);
    GC.SuppressFinalize(this);
  }

  ~AnimationPlayer()
  {
    this.Dispose5(false);
  }

  protected virtual void Dispose5(bool disposing)
  {
    if (this.IsDisposed)
      return;
    if (disposing)
    {
      // Runs only when disposing managed state, and before IsDisposed is set, because enumerating
      // frames throws once it is.
      this._assetLoader.Unload((object) this.Renderer);
      this._assetLoader.Unload((object) this.SpriteSheet);
      foreach (Frame frame in this)
      {
        if (frame.Type == Frame.FrameTypes.Audio)
          this._audioManager.PauseSound(frame.ImageIndex);
      }
      Array.Clear(this.Frames, 0, this.Frames.Length);
      if (this._blackPixel != null)
        this._blackPixel.Dispose();
    }
    this.IsDisposed = true;
  }

  public bool IsDisposed
  {
    get => this._isDisposed;
    private set => this._isDisposed = value;
  }

  public IEnumerator<Frame> GetEnumerator()
  {
    return this.EnumerateFrames().GetEnumerator();
  }

  IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

  public IEnumerable<Frame> EnumerateFrames()
  {
    foreach (Frame frame in this.Frames)
    {
      // Checked on each iteration because enumeration is lazy and may resume after disposal.
      if (this.IsDisposed)
        throw new ObjectDisposedException(this.Name);
      // Half-open window: a frame with StartTime 20 and Duration 10 is yielded for CurrentTime 20
      // through 29.
      if (this.CurrentTime >= frame.StartTime && this.CurrentTime < frame.StartTime + frame.Duration)
        yield return frame;
    }
  }

  public void Update(GameTime gameTime)
  {
    if (this.IsDisposed)
      throw new ObjectDisposedException(this.Name);
    if (this.Finished)
      return;
    // At speed 1 with 16 ms updates, the fourth call reaches 64, fires a tick and carries 4 over.
    this._elapsed += (float) gameTime.ElapsedGameTime.Milliseconds * this.PlaybackSpeed;
    if (this._elapsed >= this._frameInterval)
    {
      // Fires at most one tick per call; any surplus carries into later calls.
      this._elapsed -= this._frameInterval;
      foreach (Frame frame in this)
      {
        if (frame.Type == Frame.FrameTypes.Audio)
          this._audioManager.PlaySound(frame.ImageIndex);
        else if (frame.Type == Frame.FrameTypes.StopAudio)
          this._audioManager.StopSound(frame.ImageIndex);
        Action<Frame> frameAdvanced = this.FrameAdvanced;
        if (frameAdvanced != null)
          frameAdvanced(frame);
      }
      // With Step 10, TotalDuration 100 and CurrentTime 90, Finished is set and CurrentTime stays
      // 90.
      if (this.CurrentTime + this.Definition.Step < this.TotalDuration)
        this.CurrentTime += this.Definition.Step;
      else
        this.Finished = true;
    }
  }

  public void Draw(TextSpriteBatch spriteBatch, Vector2 position, Rectangle bounds)
  {
    if (this.IsDisposed)
      throw new ObjectDisposedException(this.Name);
    if (this.SpriteSheet != null)
      spriteBatch.Draw(this.SpriteSheet, position, Color.White);
    foreach (Frame frame in this)
    {
      // Types 3 to 6 are sprite frames drawn with ImageIndex as the start frame. MaskBackground
      // frames instead fill a black box as wide as bounds, from the offset position down to
      // bounds.Bottom: for example, Y 50 plus offset 10 with Bottom 200 gives a height of 140.
      if (frame.Type >= Frame.FrameTypes.Unknown2 && frame.Type <= Frame.FrameTypes.Repeat)
      {
        this.Renderer.StartFrame = frame.ImageIndex;
        this.Renderer.Draw(spriteBatch, new Vector2(position.X + frame.OffsetX, position.Y + frame.OffsetY), bounds);
        Action<Frame> frameDrawn = this.FrameDrawn;
        if (frameDrawn != null)
          frameDrawn(frame);
      }
      else if (frame.Type == Frame.FrameTypes.MaskBackground)
        spriteBatch.Draw(this._blackPixel, new Rectangle((int) position.X + frame.OffsetX, (int) position.Y + frame.OffsetY, bounds.Width, bounds.Bottom - ((int) position.Y + frame.OffsetY)), Color.Black);
    }
  }

  public float PlaybackSpeed
  {
    get => this._playbackSpeed;
    set => this._playbackSpeed = value;
  }

  public int CurrentTime
  {
    get => this._currentTime;
    set => this._currentTime = value;
  }

  public int TotalDuration
  {
    // Ends where the last element of Frames ends, so it depends on that frame finishing last.
    get => this.Frames[this.Frames.Length - 1].StartTime + this.Frames[this.Frames.Length - 1].Duration;
  }

  public string Name
  {
    get => this._name;
    set => this._name = value;
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public override string ToString()
  {
    return this.Name ?? "Atlas Instance";
  }
}
