/*
 * Immutable payload for PlaylistScreen's SelectionChanged event. It carries the chosen level,
 * whether the order changed, and the (from, to) level moves, which that screen passes as null when
 * nothing changed.
 */
using System;
using System.Collections.Generic;

internal class SelectionChangedArgs : EventArgs
{
	private readonly int selectedIndex;

	private readonly bool wasChanged;

	private readonly KeyValuePair<int, int>[] changes;

	public int SelectedIndex => selectedIndex;

	public bool WasChanged => wasChanged;

	public KeyValuePair<int, int>[] Changes => changes;

	public SelectionChangedArgs(int selectedIndex, bool wasChanged, KeyValuePair<int, int>[] changes)
	{
		this.selectedIndex = selectedIndex;
		this.wasChanged = wasChanged;
		this.changes = changes;
	}
}
