/*
 * Buffers colored text in a static FIFO queue for later display, dropping it unless a settings
 * flag is on. Enqueued text is split into one entry per Environment.NewLine-separated line; a
 * consumer drains entries one at a time through TryDequeue.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

internal static class ColoredTextQueue
{
	public static void EnqueueRed(string text)
	{
		EnqueueLines(text, Color.PaleVioletRed);
	}

	public static void EnqueueLines(string text, Color color)
	{
		if (!SettingsStore.UseLoadingFlag)
		{
			return;
		}
		if (ContainsText(text, GetNewLine()))
		{
			// Empty entries are removed, so "a" + NewLine + NewLine + "b" yields two entries, "a"
			// and "b", and blank lines are never queued.
			string[] lines = SplitLines(text, new string[]
			{
				GetNewLine()
			}, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i];
				_queue.Enqueue(new KeyValuePair<string, Color>(ReplaceText(line, GetNewLine(), string.Empty), color));
			}
			return;
		}
		_queue.Enqueue(new KeyValuePair<string, Color>(text, color));
	}

	public static bool TryDequeue(out string text, out Color color)
	{
		if (_queue.Count > 0)
		{
			KeyValuePair<string, Color> entry = _queue.Dequeue();
			text = entry.Key;
			color = entry.Value;
			return true;
		}
		// When empty, the outputs still get defined values (empty string, white) and the method
		// returns false.
		text = string.Empty;
		color = Color.White;
		return false;
	}

	public static int Count
	{
		get
		{
			return _queue.Count;
		}
	}

	public static void Clear()
	{
		_queue.Clear();
	}

	private static Queue<KeyValuePair<string, Color>> _queue = new Queue<KeyValuePair<string, Color>>();

	internal static string GetNewLine()
	{
		return Environment.NewLine;
	}

	internal static bool ContainsText(string text, string value)
	{
		return text.Contains(value);
	}

	internal static string[] SplitLines(string text, string[] separators, StringSplitOptions options)
	{
		return text.Split(separators, options);
	}

	internal static string ReplaceText(string text, string oldValue, string newValue)
	{
		return text.Replace(oldValue, newValue);
	}
}
