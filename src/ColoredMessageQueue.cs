/*
 * Buffers colored text messages in a static first-in, first-out queue for a consumer to drain one
 * at a time. Text is queued only while SettingsManager.IsAllowed holds, and multi-line text
 * becomes one entry per line, each with the same color. TryDequeue returns entries in arrival
 * order.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

internal static class ColoredMessageQueue
{
    private static Queue<KeyValuePair<string, Color>> _messages = new Queue<KeyValuePair<string, Color>>();
    public static void QueueWithDefaultColor(string text) => QueueColoredLines(text, Color.PaleVioletRed);
    public static void QueueColoredLines(string text, Color color)
    {
        // When this is false the text is dropped, not held back for later.
        if (SettingsManager.IsAllowed)
        {
            if (ContainsText(text, GetNewLine()))
            {
                // RemoveEmptyEntries drops blank lines, so text with lines a, blank line, b queues
                // two entries.
                string[] lines = SplitText(text, new[] { GetNewLine() }, StringSplitOptions.RemoveEmptyEntries);
                for (int index = 0; index < lines.Length; index++)
                {
                    string line = lines[index];
                    _messages.Enqueue(new KeyValuePair<string, Color>(ReplaceText(line, GetNewLine(), string.Empty), color));
                }
            }
            else
            {
                _messages.Enqueue(new KeyValuePair<string, Color>(text, color));
            }
        }
    }

    public static bool TryDequeue(out string text, out Color color)
    {
        if (_messages.Count > 0)
        {
            KeyValuePair<string, Color> entry = _messages.Dequeue();
            text = entry.Key;
            color = entry.Value;
            return true;
        }

        // The out parameters must be assigned even when the queue is empty; callers should check
        // the return value.
        text = string.Empty;
        color = Color.White;
        return false;
    }

    public static int PendingCount => _messages.Count;

    public static void ClearQueue() => _messages.Clear();

    internal static string GetNewLine() => Environment.NewLine;
    internal static bool ContainsText(string text, string value) => text.Contains(value);
    internal static string[] SplitText(string text, string[] separators, StringSplitOptions options) => text.Split(separators, options);
    internal static string ReplaceText(string text, string oldValue, string newValue) => text.Replace(oldValue, newValue);
}
