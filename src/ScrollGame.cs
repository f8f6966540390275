/*
 * A slider control whose thumb button moves along a track between MinPosition and MaxPosition,
 * horizontally when the control is wider than tall and vertically otherwise. Setting Position
 * snaps the value, moves the thumb and raises PositionChanged. Clicks and hovers on the control or
 * the thumb step by StepSize, activation jumps to the cell under the pointer, and dragging moves
 * the thumb with the pointer and raises Dragged. Reset derives the track length from the current
 * sizes, so it must run after they are set.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

class ScrollGame:Container{
	int    minPosition=1;
	int    maxPosition=10;
	int    stepSize=1;
	int    position;
	bool   autoScroll=true;

	Texture2D background;
	readonly Button thumb;
	int trackStart;
	int trackEnd;
	bool dragging;
	int  positionOnEnter;
	public event EventHandler<EventArgs> PositionChanged;
	public event EventHandler<EventArgs> Dragged;
	public ScrollGame(Game game):base(game){
		Activated+=OnActivated;
		Clicked+=StepBackward;
		Hovered+=StepForward;
		thumb=new Button(game);
		AddChild(thumb);
		thumb.Parent=this;
		thumb.Entered+=OnThumbEntered;
		thumb.Exited+=OnThumbExited;
		thumb.Selected+=OnThumbSelected;
		thumb.Clicked+=StepBackward;
		thumb.Hovered+=StepForward;
	}
	protected internal override void LoadState(BinaryReader reader){
		_Qm(reader);
		MinPosition=reader.ReadInt32();
		MaxPosition=reader.ReadInt32();
		StepSize=reader.ReadInt32();
		// The bytes read here must stay in this order: the base state, the three ints, FixedSize
		// skipped bytes, then the thumb's own state.
		reader.BaseStream.Seek(FixedSize,SeekOrigin.Current);
		thumb.LoadState(reader);
		Reset();
	}
	public override void Reset(){
		trackStart=0;
		if(IsLandscape)
			trackEnd=Width-thumb.Width;
		else
			trackEnd=Height-thumb.Height;
		thumb.RelativeX=0;
		thumb.RelativeY=trackStart;
	}
	public override void Update(GameTime gameTime){
		base.Update(gameTime);
		if(!IsLandscape)
			return;
		if(!Input._E9(thumb.Bounds))
			return;
		bool handled=false;
		if(Input._5k(Buttons.DPadUp)||Input._NgA(Keys.Up)){
			StepBackward(this,EventArgs.Empty);
			handled=true;
		}
		if(Input._5k(Buttons.DPadDown)||Input._NgA(Keys.Down)){
			StepForward(this,EventArgs.Empty);
			handled=true;
		}
		// After a key step, Input._e5 is moved to the thumb's centre.
		if(handled)
			Input._e5=new Point(thumb.PositionX+thumb.Width/2,thumb.PositionY+thumb.Height/2);
	}
	public void StepBackward(object sender,EventArgs e){
		if(!IsVisible)return;
		int previous=Position;
		Position-=StepSize;
		// The sound plays only when the clamp actually changed the position.
		if(previous!=Position&&AutoScroll)
			Audio._nc(7000,true,1f);
	}
	public void StepForward(object sender,EventArgs e){
		if(!IsVisible)return;
		int previous=Position;
		Position+=StepSize;
		if(previous!=Position&&AutoScroll)
			Audio._nc(7000,true,1f);
	}
	void PlaceThumb(int value){
		if(value==MinPosition){
			if(IsLandscape)
				thumb.RelativeX=trackStart;
			else
				thumb.RelativeY=trackStart;
		}
		else
		if(value==MaxPosition){
			if(IsLandscape)
				thumb.RelativeX=trackEnd;
			else
				thumb.RelativeY=trackEnd;
		}
		else
		if(IsLandscape)
			thumb.RelativeX=(int)(trackStart+(float)(Width-thumb.Width)/(MaxPosition-MinPosition)*(value-MinPosition));
		else
			thumb.RelativeY=(int)(trackStart+(float)(Height-thumb.Height)/(MaxPosition-MinPosition)*(value-MinPosition));
		PositionChanged?.Invoke(this,EventArgs.Empty);
	}
	/// <summary>
	/// Rounds down to a multiple of StepSize, then clamps. With step 3 over 1..10, 8 gives 6, 2
	/// gives 0 and is clamped to 1, and 10 is kept because it is not below the maximum.
	/// </summary>
	int Snap(int value){
		if(StepSize>0&&value<MaxPosition)
			value-=value%StepSize;
		if(value<=MinPosition)
			value=MinPosition;
		else
		if(value>=MaxPosition)
			value=MaxPosition;
		return value;
	}
	void OnThumbSelected(object sender,EventArgs e){
		if(!dragging)return;
		int current,previous;
		if(IsLandscape){
			current=Input._e5.X;
			previous=Input._iO.X;
		}
		else{
			current=Input._e5.Y;
			previous=Input._iO.Y;
		}
		// Nothing happens when the pointer has not moved along the active axis.
		if(current==previous)return;
		int offset=Input._e5.Y-PositionY-thumb.Height/2;
		if(IsLandscape)
			offset=Input._e5.X-PositionX-thumb.Width/2;
		if(offset<trackStart)
			offset=trackStart;
		else
		if(offset>trackEnd)
			offset=trackEnd;
		if(IsLandscape)
			thumb.RelativeX=offset;
		else
			thumb.RelativeY=offset;
		// For example, 50% with MinPosition 1 and MaxPosition 10 gives 1 + 10 * 50 / 100 = 6.
		int range,percent,value;
		if(IsLandscape){
			range=Width-thumb.Width;
			percent=Convert.ToInt32((double)(Input._e5.X-(PositionX+thumb.Width/2))/(double)range*100d);
			value=MinPosition+(MaxPosition-MinPosition+1)*percent/100;
		}
		else{
			range=Height-thumb.Height;
			percent=Convert.ToInt32((double)(offset-trackStart)/(double)range*100d);
			value=MinPosition+(MaxPosition-MinPosition+1)*percent/100;
		}
		// The field is set directly, so PositionChanged is not raised during a drag. The thumb has
		// already been placed from the pointer offset.
		position=Snap(value);
		Dragged?.Invoke(this,EventArgs.Empty);
	}
	void OnActivated(object sender,EventArgs e){
		int value;
		// Splits the control into one equal cell per position from MinPosition to MaxPosition and
		// picks the one under the pointer.
		if(IsLandscape)
			value=MinPosition+(int)((Input._iO.X-PositionX)/((float)Width/(MaxPosition-MinPosition+1)));
		else
			value=MinPosition+(int)((Input._iO.Y-PositionY)/((float)Height/(MaxPosition-MinPosition+1)));
		position=Snap(value);
		PlaceThumb(position);
	}
	void OnThumbEntered(object sender,EventArgs e){
		// Dragging is only enabled when the range holds more than one position. The entry position
		// is kept for comparison on exit.
		if(MaxPosition>MinPosition)
			dragging=true;
		positionOnEnter=position;
	}
	void OnThumbExited(object sender,EventArgs e){
		dragging=false;
		// PositionChanged is raised on exit only when the drag changed the position.
		if(position==positionOnEnter)return;
		positionOnEnter=0;
		PositionChanged?.Invoke(this,EventArgs.Empty);
	}
	public override bool IsVisible{
		get{
			return base.IsVisible;
		}
		set{
			base.IsVisible=value;
			// The thumb is enabled only while the control is visible. The step handlers also do
			// nothing while it is hidden.
			thumb.IsEnabled=value;
		}
	}
	public int Position{
		get{
			return position;
		}
		set{
			position=Snap(value);
			PlaceThumb(position);
		}
	}
	public int MinPosition{
		get{
			return minPosition;
		}
		set{
			minPosition=value;
		}
	}
	public int MaxPosition{
		get{
			return maxPosition;
		}
		set{
			maxPosition=value;
		}
	}
	public int StepSize{
		get{
			return stepSize;
		}
		set{
			stepSize=value;
		}
	}
	public Texture2D Background{
		get{
			return background;
		}
		set{
			background=value;
		}
	}
	public bool IsLandscape{
		get{
			return Width>Height;
		}
	}
	public bool AutoScroll{
		get{
			return autoScroll;
		}
		set{
			autoScroll=value;
		}
	}
}
