/*
 * Wraps a Photon Realtime Player so callers can read its nickname, actor number, user id and
 * custom properties, but only change them when the player is local. Single-key writes go through
 * SetProperty, which skips the network call when the key already holds an equal value. IsMarked
 * and IsAway store boolean custom properties under keys taken from Module, and read as false when
 * the key is absent.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Photon.Realtime;

internal class PlayerInfo
{
    private readonly Player player;

    private readonly string MarkedKey = Module.r<string>(-57195266);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerInfo(Player player)
    {
		this.player = player;
    }

    public void SetProperty(string key, object value)
    {
		// Remote players are left unchanged here, and the call silently does nothing.
		if (!this.player.IsLocal)
			return;
		// object.Equals compares values, so setting true over a stored true sends nothing.
		if (this.player.CustomProperties.ContainsKey(key) && object.Equals(value, this.player.CustomProperties[key]))
			return;
		Hashtable customProperties = new Hashtable();
		customProperties.Add(key, value);
		this.player.SetCustomProperties(customProperties, null, null);
    }

    public void ReplaceProperties(Hashtable properties)
    {
		if (!this.player.IsLocal)
			return;
		if (properties == null)
		{
			// A null argument replaces the table with an empty one directly rather than calling
			// SetCustomProperties.
			this.player.CustomProperties = new Hashtable();
			return;
		}
		this.player.SetCustomProperties(properties, null, null);
    }

    public bool TryGetProperty(string key, out object propValue)
    {
		if (this.player.CustomProperties.ContainsKey(key))
		{
			propValue = this.player.CustomProperties[key];
			return true;
		}
		// On a miss propValue is null, just as for a key stored with a null value, so use the
		// return value to tell them apart.
		propValue = null;
		return false;
	}

    public bool IsFirstActor => this.player.ActorNumber == 1;

    public bool IsLocalPlayer => this.player.IsLocal;

    public int ActorNumber => this.player.ActorNumber;

    public string NickName
    {
	    get => this.player.NickName;
	    set
	    {
			if (!this.player.IsLocal)
				return;
			this.player.NickName = value;
		}
    }

    public bool IsMarked
    {
	    get
	    {
			// The stored value is cast to bool, so a non-bool value under this key throws
			// InvalidCastException.
			if (this.player.CustomProperties.ContainsKey(this.MarkedKey))
				return (bool)this.player.CustomProperties[this.MarkedKey];
			return false;
		}
	    set
	    {
			if (!this.player.IsLocal)
				return;
			// SetProperty repeats the local check and skips unchanged values.
			this.SetProperty(this.MarkedKey, value);
		}
    }

    public bool IsAway
    {
	    [MethodImpl(MethodImplOptions.NoInlining)]
	    get
	    {
			if (this.player.CustomProperties.ContainsKey(Module.q<string>(-1309587860)))
				return (bool)this.player.CustomProperties[Module.p<string>(-1605072595)];
			return false;
		}
	    [MethodImpl(MethodImplOptions.NoInlining)]
	    set
	    {
			if (!this.player.IsLocal)
				return;
			this.SetProperty(Module.s<string>(-617114646), value);
		}
    }

    public string UserId => this.player.UserId;

    public Hashtable CustomProperties => this.player.CustomProperties;
}
