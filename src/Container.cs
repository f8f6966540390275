/*
 * Container is an abstract widget that owns a list of child widgets and passes Update, Draw and
 * Deactivate down to them, gated by its own IsVisible and IsEnabled flags. AddChild sets each new
 * child's Parent. The helper methods scan the children by mouse position, by Id or by locked
 * buttons. A recursive pass goes through enabled nested containers to gather enabled, visible
 * ListMenu widgets and Buttons whose IsVisible2 is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

abstract class Container : Widget
{
	/// <summary>
	/// Public and mutable, but AddChild is the path that also sets Parent and rejects duplicates.
	/// </summary>
	public List<Widget> children = new List<Widget>();

	protected bool isLoaded;

	public abstract void Reset();

    public Container(Game game) : base(game)
    {
    }

	public override void Update(GameTime gameTime)
	{
        // The container's own update runs before its children's, and the children are skipped
        // entirely while the container is not visible.
        base.Update(gameTime);
        if (IsVisible)
        {
            for (int i = 0; i < children.Count; i++)
            {
                children[i].Update(gameTime);
            }
        }
    }

    public override void UnloadContent()
	{
        if (isLoaded)
        {
            base.UnloadContent();
        }
        else
        {
            // When not loaded, children are tried from last to first, so later-added children take
            // priority. The first enabled child under the mouse is unloaded, and if it is visible
            // the search stops, along with the container's own UnloadContent. Otherwise the search
            // goes on, and the base runs at the end.
            for (int i = children.Count - 1; i >= 0;)
            {
                Rectangle bounds = children[i].Bounds;
                if(bounds.Contains(Input.MousePosition) && children[i].IsEnabled)
                {
                    children[i].UnloadContent();
                    if(children[i].IsVisible)
                    {
                        return;
                    }
                }
                i--;
            }
            base.UnloadContent();
        }
    }

	public override void Deactivate()
	{
        // Children are deactivated before the container itself.
        for (int i = 0; i < children.Count; i++) { children[i].Deactivate(); }
        base.Deactivate();
	}

	public override void Draw(DrawContext context)
	{
        if (IsEnabled)
        {
            for (int i = 0; i < children.Count; i++)
            {
                children[i].Draw(context);
            }
        }
    }

	public void ResetBusyFlags()
	{
		foreach(Widget child in children)
		{
            Button button = child as Button;
            // Only locked buttons have IsBusy cleared; unlocked buttons and non-button children
            // are left as they are.
            if(button != null && button.IsLocked)
            {
                button.IsBusy = false;
			}
		}
	}

    public bool HasSpriteAt()
    {
        Rectangle bounds = Bounds;
        if (bounds.Contains(Input.MousePosition))
        {
            return true;
        }
        // Only direct children are checked, not their descendants.
        foreach (Widget child in children)
        {
            bounds = child.Bounds;
            if(bounds.Contains(Input.MousePosition))
            {
                return true;
            }
        }
        return false;
    }

	public void AddChild(Widget child)
	{
		if(!children.Contains(child))
		{
            // DraggablePanel instances are never added, and a child already in the list is
            // ignored, so in both cases Parent is not changed.
            if (child is DraggablePanel)
			{
				return;
			}
			child.Parent = this;
			children.Add(child);
		}
	}

	protected List<Widget> CollectChildren(List<Widget> list)
	{
		foreach(Widget child in children)
        {
	        Container container = child as Container;
			// Depth-first: a collectable child is added and not searched further. Other enabled
			// containers are searched recursively into the same list, which is also returned.
			if (IsCollectable(child))
			{
				list.Add(child);
			}
            else if(container != null && container.IsEnabled)
            {
	            container.CollectChildren(list);
            }
		}

		return list;
	}

    private bool IsCollectable(Widget widget)
    {
        if (widget.IsEnabled && widget.IsVisible)
        {
            // A ListMenu counts as soon as it is enabled and visible, while a Button also needs
            // IsVisible2. Any other widget type never counts.
            if(widget is ListMenu)
            {
                return true;
            }
            Button button = widget as Button;
            if(button == null)
            {
                return false;
            }
            return button.IsVisible2;
        }

        return false;
    }

	public void RefreshChildren()
	{
		foreach(Widget child in children)
		{
			Widget widget = child;
            // Assigning each relative coordinate back to itself re-runs the RelativeX and
            // RelativeY setters with their current values.
            widget.RelativeX = widget.RelativeX;
            widget.RelativeY = widget.RelativeY;
		}
	}

	public Widget FindChild(int id)
	{
		foreach(Widget child in children)
        {
			// Null entries are skipped, the first child with a matching Id is returned, and null
			// is returned when none match.
			if(child == null)
			{
				continue;
			}
			if(child.Id == id)
            {
                return child;
            }
		}

		return null;
	}
}
