/*
 * Immutable payload for PageScreen's PageChanged event: the position of the page shown on confirm,
 * whether pages were reordered, and the moves made.
 */
using System;
using System.Collections.Generic;

internal class PageChangedEventArgs : EventArgs
{
	private readonly int pageIndex;

	private readonly bool isDirty;

	/// <summary>
	/// Old and new 1-based positions, one pair per move in order; null when nothing changed.
	/// </summary>
	private readonly KeyValuePair<int, int>[] changes;

	public int PageIndex
	{
		get
		{
			return this.pageIndex;
		}
	}

	public bool IsDirty
	{
		get
		{
			return this.isDirty;
		}
	}

	public KeyValuePair<int, int>[] Changes
	{
		get
		{
			return this.changes;
		}
	}

	public PageChangedEventArgs(int pageIndex, bool isDirty, KeyValuePair<int, int>[] changes)
	{
		this.pageIndex = pageIndex;
		this.isDirty = isDirty;
		this.changes = changes;
	}
}
