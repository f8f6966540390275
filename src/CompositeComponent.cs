/*
 * Groups child components under one parent, passing Update, Draw and Deactivate down to them and
 * sending pointer Refresh to the topmost active child under the pointer. Children run in list
 * order for Update, Draw and Deactivate, but Refresh walks the list backwards, so a later child
 * gets the first chance at the pointer. AddChild is the path that sets Parent. Children are looked
 * up by Name and type, by Index, or collected depth-first into a list of selectable controls.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

abstract class CompositeComponent : UiComponent {
    public List<UiComponent> Children = new List<UiComponent>();

    /// <summary>
    /// Set while a screen is being dragged. The screen then takes the input itself, not its
    /// children.
    /// </summary>
    protected bool IsClosing { get; set; }

    public CompositeComponent(Game game)
        : base(game) {
    }

    public abstract void Configure();

    /// <summary>
    /// Children update only while this container is visible, whereas Draw checks IsActive instead.
    /// </summary>
    public override void Update(GameTime gameTime) {
        base.Update(gameTime);
        if (IsVisible) {
            for (int i = 0; i < Children.Count; i++) {
                Children[i].Update(gameTime);
            }
        }
    }

    public override void Refresh() {
        if (IsClosing) {
            base.Refresh();
            return;
        }
        // Last to first, so overlapping children resolve to the later one: with the pointer over
        // both child 0 and child 1, child 1 refreshes first, and if it is visible child 0 and base
        // are skipped.
        for (int i = Children.Count - 1; i >= 0; i--) {
            Rectangle bounds = Children[i].Bounds;
            if (!bounds.Contains(input.PointerPosition)) {
                continue;
            }
            if (!Children[i].IsActive) {
                continue;
            }
            Children[i].Refresh();
            // An invisible child that was refreshed does not end the search, so earlier children
            // and then base.Refresh still run.
            if (Children[i].IsVisible) {
                return;
            }
        }
        base.Refresh();
    }

    /// <summary>
    /// Children are deactivated before the container itself.
    /// </summary>
    public override void Deactivate() {
        for (int i = 0; i < Children.Count; i++) {
            Children[i].Deactivate();
        }
        base.Deactivate();
    }

    public override void Draw(TextSpriteBatch spriteBatch) {
        if (IsActive) {
            for (int i = 0; i < Children.Count; i++) {
                Children[i].Draw(spriteBatch);
            }
        }
    }

    /// <summary>
    /// Only checked image widgets lose focus; other children are left as they are.
    /// </summary>
    public void ResetSelection() {
        foreach (UiComponent child in Children) {
            ImageWidget widget = child as ImageWidget;
            if (widget != null && widget.IsChecked) {
                widget.IsFocused = false;
            }
        }
    }

    /// <summary>
    /// Checks this bounds and direct children only; grandchildren outside both are not found.
    /// </summary>
    public bool HitTest() {
        Rectangle bounds = Bounds;
        if (bounds.Contains(input.PointerPosition)) {
            return true;
        }
        foreach (UiComponent child in Children) {
            bounds = child.Bounds;
            if (bounds.Contains(input.PointerPosition)) {
                return true;
            }
        }
        return false;
    }

    public void AddChild(UiComponent child) {
        // A duplicate returns before Parent is assigned, so adding it again does not reset
        // anything.
        if (Children.Contains(child)) {
            return;
        }
        if (child is ScreenBase) {
            return;
        }
        child.Parent = this;
        Children.Add(child);
    }

    /// <summary>
    /// Appends to the caller's list and returns that same list. A container child can be added
    /// itself when selectable, then its own descendants follow it, but only if it is active.
    /// </summary>
    protected List<UiComponent> CollectDescendants(List<UiComponent> list) {
        foreach (UiComponent child in Children) {
            CompositeComponent container = child as CompositeComponent;
            if (IsSelectable(child)) {
                list.Add(child);
            }
            if (container != null && container.IsActive) {
                container.CollectDescendants(list);
            }
        }
        return list;
    }

    /// <summary>
    /// Selectable means active, visible, and either an enabled ImageWidget or a DropDown; any other
    /// type is never selected.
    /// </summary>
    bool IsSelectable(UiComponent child) {
        if (!child.IsActive || !child.IsVisible) {
            return false;
        }
        ImageWidget widget = child as ImageWidget;
        if (widget != null) {
            return widget.IsEnabled;
        }
        return child is DropDown;
    }

    public void Refresh2() {
        foreach (UiComponent child in Children) {
            // Assigns each position its current value, so the setters run again without moving
            // anything.
            child.LocalX = child.LocalX;
            child.LocalY = child.LocalY;
        }
    }

    /// <summary>
    /// Returns the first direct child of this type whose Name matches, or null. Nested containers
    /// are searched through their own GetControl.
    /// </summary>
    public T GetControl<T>(string name) where T : UiComponent {
        foreach (UiComponent child in Children) {
            T control = child as T;
            if (control != null && control.Name == name) {
                return control;
            }
        }
        return null;
    }

    public bool TryGetChild<T>(string name, out T control) where T : UiComponent {
        // Only direct children are searched, as in GetControl.
        control = GetControl<T>(name);
        return control != null;
    }

    public UiComponent FindChild(int index) {
        foreach (UiComponent child in Children) {
            // Null entries are skipped; the first child with a matching Index wins.
            if (child != null && child.Index == index) {
                return child;
            }
        }
        return null;
    }
}
