/*
 * Event data whose stage and two flags, won and restarted, are fixed by the constructor and
 * exposed through get-only properties.
 */
using System;

internal class LevelEventArgs : EventArgs
{
    private readonly ConnectionState _stage;
    private readonly bool _won;
    private readonly bool _restarted;

    public LevelEventArgs(ConnectionState stage, bool won, bool restarted)
    {
        _stage = stage;
        _won = won;
        _restarted = restarted;
    }

    public ConnectionState Stage => _stage;
    public bool Won => _won;
    public bool Restarted => _restarted;
}
