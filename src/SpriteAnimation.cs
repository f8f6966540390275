/*
 * Plays a frame sequence from one texture, ticking forward or backward one frame per Update2 call
 * and drawing the current frame either directly or through a shader effect. Frames holds each
 * frame's texture source rectangle, while _sourceRects holds per-frame offsets and sizes used to
 * place and measure the frame. Callers set up the animation, call Play, then call Update2 and Draw
 * once per tick. Subscribers attach to start, end, update or per-frame events, which Update2
 * raises as it advances. Clones share the frame arrays and texture with their source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal class SpriteAnimation : IDisposable
{
	/// <summary>
	/// Frames copies each element's Bounds, but sourceRects is kept by reference. IsInitialized
	/// stays false here, unlike instances built by Create.
	/// </summary>
	public SpriteAnimation(Texture2D texture, Element[] elements, Rectangle[] sourceRects, SequenceDefinition origin)
	{
		this.Texture = texture;
		this.Frames = new Rectangle[elements.Length];
		for (int i = 0; i < this.Frames.Length; i++)
		{
			this.Frames[i] = elements[i].Bounds;
		}
		this._sourceRects = sourceRects;
		this.Origin = origin;
		this.StartIndex = 0;
		this.EndFrame = elements.Length;
		this.FrameTotal = elements.Length;
	}

	private SpriteAnimation()
	{
	}

	/// <summary>
	/// Builds a grid animation where frame i is tile first+i, counted row by row across columns
	/// tiles per row. For example, columns 8, first 10, i 0 gives tile 10, so column 2 and row 1,
	/// at X 2·TileSize and Y TileSize. Every placement rectangle sits at 0,0 with one tile's size,
	/// so frames draw unshifted.
	/// </summary>
	public static SpriteAnimation Create(string name, Texture2D texture, int columns, int first, int count, int repeats = 0)
	{
		SpriteAnimation animation = new SpriteAnimation
		{
			FrameTotal = count,
			Texture = texture,
			StartIndex = 0,
			EndFrame = count,
			_sourceRects = new Rectangle[count],
			Frames = new Rectangle[count],
			Repeats = repeats,
			Name = name,
			Origin = default(SequenceDefinition),
			IsInitialized = true
		};
		for (int i = 0; i < count; i++)
		{
			int tile = first + i;
			animation.Frames[i] = new Rectangle
			{
				X = tile % columns * GridHelpers.TileSize,
				Y = tile / columns * GridHelpers.TileSize,
				Width = GridHelpers.TileSize,
				Height = GridHelpers.TileSize
			};
			animation._sourceRects[i] = new Rectangle(0, 0, GridHelpers.TileSize, GridHelpers.TileSize);
		}
		return animation;
	}

	/// <summary>
	/// Frames, _sourceRects and Texture are shared, not copied, so disposing either instance zeroes
	/// both instances' frames. Repeats is assigned after _repeats, so the clone's _repeats and
	/// remaining count both equal the source's current remaining count. Callbacks, offset, effects,
	/// start frame, current frame and shader state start at their defaults.
	/// </summary>
	public SpriteAnimation Clone()
	{
		return new SpriteAnimation
		{
			FrameTotal = this.FrameTotal,
			Texture = this.Texture,
			_sourceRects = this._sourceRects,
			Frames = this.Frames,
			_repeats = this._repeats,
			IsLooping = this.IsLooping,
			StartIndex = this.StartIndex,
			EndFrame = this.EndFrame,
			Repeats = this.Repeats,
			Name = this.Name,
			Origin = this.Origin,
			IsInitialized = this.IsInitialized
		};
	}

	public void Dispose()
	{
		this.Release(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Only the arrays, offset and callbacks are cleared; Texture is not disposed, since clones may
	/// share it.
	/// </summary>
	protected virtual void Release(bool disposing)
	{
		if (this.IsDisposed)
		{
			return;
		}
		if (disposing)
		{
			this.Offset = Vector2.Zero;
			this.ClearCallbacks();
			Array.Clear(this.Frames, 0, this.Frames.Length);
			Array.Clear(this._sourceRects, 0, this._sourceRects.Length);
		}
		this.IsDisposed = true;
	}

	public bool IsDisposed { get; private set; }

	public Vector2 OriginPosition
	{
		get
		{
			return new Vector2((float)this.Origin.Group, (float)this.Origin.Priority);
		}
	}

	/// <summary>
	/// Clamps -1 and anything at or past FrameTotal, but no other negative value; FrameTotal must
	/// not exceed the array length. Returns the placement rectangle, not the texture source.
	/// </summary>
	public Rectangle GetFrameRect(int index)
	{
		if (index == -1)
		{
			index = 0;
		}
		else if (index >= this.FrameTotal)
		{
			index = this.FrameTotal - 1;
		}
		return this._sourceRects[index];
	}

	public Rectangle GetCurrentFrameRect()
	{
		return this.GetFrameRect(this._currentFrame);
	}

	/// <summary>
	/// When flipped, the frame is mirrored inside a tile-wide cell: Group 2, X 3 and Width 8 give x
	/// = position.X + TileSize − 13. Vertical placement is the same either way.
	/// </summary>
	private Rectangle GetBoundsAt(Vector2 position)
	{
		int x;
		int y;
		if (this.Effects == SpriteEffects.None)
		{
			x = (int)position.X + this.Origin.Group + this._sourceRects[this.CurrentFrameIndex].X;
			y = (int)position.Y + this.Origin.Priority + this._sourceRects[this.CurrentFrameIndex].Y;
		}
		else
		{
			x = (int)position.X + GridHelpers.TileSize - this.Origin.Group - this._sourceRects[this.CurrentFrameIndex].X - this._sourceRects[this.CurrentFrameIndex].Width;
			y = (int)position.Y + this.Origin.Priority + this._sourceRects[this.CurrentFrameIndex].Y;
		}
		Rectangle current = this.GetCurrentFrameRect();
		return new Rectangle(x, y, current.Width, current.Height);
	}

	public Rectangle GetBounds()
	{
		return this.GetBoundsAt(this.Offset);
	}

	public Rectangle GetBounds(Vector2 position)
	{
		return this.GetBoundsAt(position);
	}

	/// <summary>
	/// ElapsedTicks counts calls even while paused or stopped. A nonzero remaining repeat count
	/// delays advancing; each call uses up one, and Start is raised when it reaches zero. With
	/// FrameTotal 4 from frame 0, not looping, four calls reach frames 1 to 4, raising Custom for
	/// each, then End at 4 stops play.
	/// </summary>
	public void Update2()
	{
		if (this.IsEnabled)
		{
			return;
		}
		this.Raise(SpriteAnimation.AnimationEvent.Update, 0);
		this.ElapsedTicks++;
		if (this.IsAdvancing)
		{
			return;
		}
		if (!this.IsPlaying)
		{
			return;
		}
		if (this._remainingRepeats > 0)
		{
			this._remainingRepeats--;
			if (this._remainingRepeats == 0)
			{
				this.Raise(SpriteAnimation.AnimationEvent.Start, 0);
			}
			return;
		}
		this.Raise(SpriteAnimation.AnimationEvent.Start, 0);
		// The frame moves before Custom is raised, so a Custom handler for the starting frame only
		// fires after a loop wraps back to it.
		this._currentFrame += (this.IsReversed ? -1 : 1);
		this.TicksInFrame++;
		// A loop wraps when the frame reaches EndFrame, not FrameTotal, so SetRange can loop a
		// sub-range. Reverse play wraps when it drops below StartIndex.
		if (this.IsLooping && (this.IsReversed ? this._currentFrame < this.StartIndex : this._currentFrame == this.EndFrame))
		{
			// Looping raises End on each wrap, while the End below is reached only without
			// looping, since IsAtEnd is then false.
			this.Raise(SpriteAnimation.AnimationEvent.End, 0);
			this._currentFrame = (this.IsReversed ? this.EndFrame - 1 : this.StartIndex);
			this.CycleCount++;
		}
		this.Raise(SpriteAnimation.AnimationEvent.Custom, this._currentFrame);
		if (!this.IsAtEnd())
		{
			return;
		}
		this.Raise(SpriteAnimation.AnimationEvent.End, 0);
		this.IsAdvancing = true;
		this.IsPlaying = false;
	}

	public void Draw(TextSpriteBatch spriteBatch, Rectangle clip = default(Rectangle))
	{
		this.Draw(spriteBatch, this.Offset, clip);
	}

	public void Draw(TextSpriteBatch spriteBatch, Vector2 position, Rectangle clip = default(Rectangle))
	{
		if (this.IsEnabled)
		{
			return;
		}
		// While a repeat delay is counting down, nothing is drawn unless IsHidden is set.
		if (this._remainingRepeats != 0 && !this.IsHidden)
		{
			return;
		}
		if (this._shaderReady)
		{
			this.DrawWithShader(spriteBatch, position);
			return;
		}
		Vector2 drawPosition = ((this.Effects == SpriteEffects.None) ? new Vector2(position.X + (float)this.Origin.Group + (float)this._sourceRects[this.CurrentFrameIndex].X, position.Y + (float)this.Origin.Priority + (float)this._sourceRects[this.CurrentFrameIndex].Y) : new Vector2(position.X + GridHelpers.TileSize - (float)this.Origin.Group - (float)this._sourceRects[this.CurrentFrameIndex].X - (float)this._sourceRects[this.CurrentFrameIndex].Width, position.Y + (float)this.Origin.Priority + (float)this._sourceRects[this.CurrentFrameIndex].Y));
		Rectangle source = this.Frames[this.CurrentFrameIndex];
		// ClipRectangle takes drawPosition by ref and returns the source to draw, so both position
		// and source may change.
		source = GridHelpers.ClipRectangle(ref drawPosition, source, clip);
		spriteBatch.Draw(this.Texture, drawPosition, new Rectangle?(source), Color.White, 0f, Vector2.Zero, 1f, this.Effects, 0f);
	}

	private void DrawWithShader(TextSpriteBatch spriteBatch, Vector2 position)
	{
		// Runs instead of the normal path whenever InitializeShader has been called. The frame is
		// passed as a parameter and the shader texture is drawn through _targetRect.
		this._textureSizeParameter.SetValue(this.Texture);
		this._frameParameter.SetValue(ConversionExtensions.RectangleToVector2(this.Frames[this.CurrentFrameIndex]));
		this._cameraParameter.SetValue(new Vector2((float)this._targetRect.X, (float)this._targetRect.Y));
		this._flipParameter.SetValue(Convert.ToBoolean(this.Effects, CultureInfo.InvariantCulture));
		// Opacity is 1 when the shader texture width matches Texture's width and 0.5 otherwise.
		this._opacityParameter.SetValue((float)((this._shaderTexture.Width == this.Texture.Width) ? 1 : 0) * 0.5f + 0.5f);
		spriteBatch.Draw(this._shaderTexture, position, new Rectangle?(this._targetRect), Color.White);
	}

	public void Play(bool reverse = false)
	{
		this.Reset();
		this._currentFrame = this._startFrame;
		this.IsPlaying = true;
		this.IsAdvancing = false;
		this.IsReversed = reverse;
		this.ElapsedTicks = 0;
		if (reverse)
		{
			// Reverse play from start frame 0 or -1 begins at FrameTotal, one past the last frame,
			// so the first tick shows the last frame.
			this._currentFrame = ((this._startFrame != 0 && this._startFrame != -1) ? this._startFrame : this.FrameTotal);
		}
	}

	public bool IsPlaying { get; private set; }

	public bool IsReversed { get; private set; }

	public bool IsRunning
	{
		get
		{
			return this.IsAdvancing;
		}
	}

	/// <summary>
	/// If play has stopped, this restarts from the start frame in the last direction; otherwise it
	/// only clears the pause flag.
	/// </summary>
	public void Resume()
	{
		if (!this.IsPlaying)
		{
			this.Play(this.IsReversed);
			return;
		}
		if (this.IsRunning)
		{
			this.IsAdvancing = false;
		}
	}

	/// <summary>
	/// Leaves the current frame alone; Rewind also moves it back to the start frame.
	/// </summary>
	public void Reset()
	{
		this.IsAdvancing = true;
		this.IsPlaying = false;
		this.CycleCount = 0;
		this.TicksInFrame = 0;
		this._remainingRepeats = this._repeats;
		this.IsHidden = false;
	}

	public void Rewind()
	{
		this.Reset();
		this._currentFrame = this._startFrame;
	}

	/// <summary>
	/// No checks: EndFrame is exclusive for forward wrapping, and reverse wrapping restarts at
	/// EndFrame−1.
	/// </summary>
	public void SetRange(int start, int end)
	{
		this.StartIndex = start;
		this.EndFrame = end;
	}

	public bool IsAtEnd()
	{
		if (this.IsLooping)
		{
			return false;
		}
		// Play ends one step past either end of the frames, at FrameTotal or -1, and
		// CurrentFrameIndex clamps both back into range for drawing.
		return this.IsReversed ? (this._currentFrame == -1) : (this._currentFrame == this.FrameTotal);
	}

	public int GetNextIndex()
	{
		if (this.IsLooping && this._currentFrame + 1 >= this.EndFrame)
		{
			return this.StartIndex;
		}
		// Past FrameTotal this gives _currentFrame − FrameTotal, so with FrameTotal 4 and current
		// 4 it returns 0. At current 3 it returns 4, not 0.
		return (this._currentFrame + 1 > this.FrameTotal) ? (-(this.FrameTotal - (this._currentFrame + 1)) - 1) : (this._currentFrame + 1);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void InitializeShader(Effect effect, Texture2D texture, Rectangle target)
	{
		this._shaderTexture = texture;
		this._shaderReady = true;
		this._textureSizeParameter = effect.Parameters["textureSize"];
		this._frameParameter = effect.Parameters["frame"];
		this._cameraParameter = effect.Parameters["camera"];
		this._flipParameter = effect.Parameters["flipX"];
		this._opacityParameter = effect.Parameters["opacity"];
		this._targetRect = target;
	}

	public void SetTargetRect(Rectangle target)
	{
		this._targetRect = target;
	}

	private void AddCallback(SpriteAnimation.AnimationEvent eventKind, Action handler, int frame, bool runOnce)
	{
		if (this._callbacks == null)
		{
			this._callbacks = new List<SpriteAnimation.CallbackEntry>();
		}
		this._callbacks.Add(new SpriteAnimation.CallbackEntry
		{
			Trigger = eventKind,
			Handler = handler,
			FrameIndex = frame,
			RunOnce = runOnce
		});
	}

	public void RemoveCallbacks(int frame)
	{
		if (this._callbacks == null)
		{
			return;
		}
		// Walks backward so RemoveAt does not shift entries still to be checked. Start, End and
		// Update subscriptions are stored with frame 0, so RemoveCallbacks(0) also removes them.
		for (int i = this._callbacks.Count - 1; i >= 0; i--)
		{
			if (this._callbacks[i].FrameIndex == frame)
			{
				this._callbacks.RemoveAt(i);
			}
		}
	}

	public void ClearCallbacks()
	{
		List<SpriteAnimation.CallbackEntry> callbacks = this._callbacks;
		if (callbacks == null)
		{
			return;
		}
		callbacks.Clear();
	}

	private void Raise(SpriteAnimation.AnimationEvent eventKind, int frame = 0)
	{
		if (this._callbacks == null)
		{
			return;
		}
		// Walks backward and skips indexes past the end, so a handler that removes or clears
		// callbacks does not break the loop. Entries added during the loop are appended past i and
		// wait for the next raise.
		for (int i = this._callbacks.Count - 1; i >= 0; i--)
		{
			if (i >= this._callbacks.Count)
			{
				continue;
			}
			SpriteAnimation.CallbackEntry entry = this._callbacks[i];
			if (!entry.HasFired && entry.Trigger == eventKind && entry.FrameIndex == frame)
			{
				Action handler = entry.Handler;
				if (handler != null)
				{
					handler();
				}
				if (entry.RunOnce)
				{
					// CallbackEntry is a class, so this marks the stored entry; fired entries stay
					// in the list but are skipped from then on.
					entry.HasFired = true;
				}
			}
		}
	}

	public void Subscribe(SpriteAnimation.AnimationEvent eventKind, Action handler)
	{
		if (eventKind == SpriteAnimation.AnimationEvent.Custom)
		{
			throw new ArgumentOutOfRangeException(nameof(eventKind));
		}
		// Non-frame events all match frame 0, the value Raise passes for them; only Start
		// subscriptions run once.
		this.AddCallback(eventKind, handler, 0, eventKind == SpriteAnimation.AnimationEvent.Start);
	}

	public void SubscribeFrame(int frame, Action handler)
	{
		this.AddCallback(SpriteAnimation.AnimationEvent.Custom, handler, frame, false);
	}

	public void SubscribeFrame(int frame, bool runOnce, Action handler)
	{
		this.AddCallback(SpriteAnimation.AnimationEvent.Custom, handler, frame, runOnce);
	}

	public Vector2 Offset
	{
		get
		{
			return this._offset;
		}
		set
		{
			this._offset = value;
		}
	}

	public int ElapsedTicks { get; protected set; }

	/// <summary>
	/// The getter returns the count still left in the current delay, while Reset restores it from
	/// the last value set.
	/// </summary>
	public int Repeats
	{
		get
		{
			return this._remainingRepeats;
		}
		set
		{
			this._repeats = value;
			this._remainingRepeats = value;
		}
	}

	public bool IsHidden
	{
		get
		{
			return this._isHidden;
		}
		set
		{
			this._isHidden = value;
		}
	}

	/// <summary>
	/// Counts frame advances since the last Reset, not ticks spent on one frame.
	/// </summary>
	public int TicksInFrame { get; private set; }

	public int FrameTotal { get; private set; }

	/// <summary>
	/// While true, Update2 skips advancing; Reset and the end of play set it.
	/// </summary>
	public bool IsAdvancing
	{
		get
		{
			return this.AdvancingEnabled;
		}
		set
		{
			this.AdvancingEnabled = value;
		}
	}

	public int StartFrame
	{
		get
		{
			return this._startFrame;
		}
		set
		{
			this._currentFrame = value;
			this._startFrame = value;
		}
	}

	public int TotalFrames
	{
		get
		{
			return this.FrameTotal;
		}
		// Changes the count used for clamping and end detection without resizing Frames or
		// _sourceRects.
		set
		{
			this.FrameTotal = value;
		}
	}

	public bool IsLooping
	{
		get
		{
			return this._isLooping;
		}
		set
		{
			this._isLooping = value;
		}
	}

	public int CycleCount { get; protected set; }

	public int EndFrame { get; protected set; }

	public int StartIndex { get; protected set; }

	public int CurrentFrameIndex
	{
		get
		{
			if (this._currentFrame == -1)
			{
				return 0;
			}
			if (this._currentFrame < this.FrameTotal)
			{
				return this._currentFrame;
			}
			return this.FrameTotal - 1;
		}
	}

	public SequenceDefinition Origin { get; private set; }

	public bool IsInitialized { get; private set; }

	public Texture2D Texture { get; set; }

	public SpriteEffects Effects { get; set; }

	public bool IsEnabled
	{
		get
		{
			return this._isEnabled;
		}
		set
		{
			this._isEnabled = value;
		}
	}

	public object Tag
	{
		get
		{
			return this._tag;
		}
		set
		{
			this._tag = value;
		}
	}

	public string Name
	{
		get
		{
			return this._name;
		}
		set
		{
			this._name = value;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public override string ToString()
	{
		// Name defaults to an empty string and ?? only replaces null, so an unnamed instance
		// returns an empty string.
		return this.Name ?? typeof(SpriteAnimation).Name;
	}

	private EffectParameter _textureSizeParameter;

	private EffectParameter _frameParameter;

	private EffectParameter _cameraParameter;

	private EffectParameter _flipParameter;

	private EffectParameter _opacityParameter;

	private Texture2D _shaderTexture;

	private Rectangle _targetRect;

	private bool _shaderReady;

	private int _currentFrame;

	private int _remainingRepeats;

	private int _startFrame;

	private int _repeats;

	/// <summary>
	/// A new instance does not advance until Play or Resume clears this.
	/// </summary>
	public bool AdvancingEnabled = true;

	private List<SpriteAnimation.CallbackEntry> _callbacks;

	public Rectangle[] Frames;

	private Rectangle[] _sourceRects;

	private Vector2 _offset;

	private bool _isHidden;

	private bool _isLooping;

	private bool _isEnabled;

	private object _tag;

	private string _name = string.Empty;

	private class CallbackEntry
	{
		public SpriteAnimation.AnimationEvent Trigger;

		public Action Handler;

		/// <summary>
		/// Entries made through AddCallback always overwrite this.
		/// </summary>
		public int FrameIndex = -1;

		public bool RunOnce;

		public bool HasFired;
	}

	public enum AnimationEvent
	{
		Custom,
		Start,
		End,
		Update
	}
}
