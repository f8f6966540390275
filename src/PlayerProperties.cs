/// <summary>
/// Wraps one Photon player and exposes its custom properties, nickname, actor number and user ID,
/// with writes allowed only when the wrapped player is the local one. Writes go through
/// SetLocalProperty or ReplaceProperties, which hand a Hashtable to SetCustomProperties, while
/// reads go straight to the player's CustomProperties table. The two boolean flag properties store
/// their values under string keys in that same table and read back false when the key is absent.
/// The static helpers at the end are one-line forwarders to members of the Photon player and of
/// Hashtable.
/// </summary>
class PlayerProperties
{
	private readonly Photon.Realtime.Player player;
	/// <summary>
	/// Key under which FlagEnabled is stored; it is resolved once per instance, whereas
	/// ExtraFlagEnabled resolves its key again on every access.
	/// </summary>
	private readonly string flagKey = Module.o<string>(1285974373);
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	public PlayerProperties(Photon.Realtime.Player player)
	{
		this.player = player;
	}
	/// <summary>
	/// Calls on a wrapper of a remote player do nothing and raise no error, so callers cannot tell
	/// that nothing was sent.
	/// </summary>
	public void SetLocalProperty(string key, object value)
	{
		if (player.IsLocal)
		{
			// Sends only when the key is absent or the stored value differs, so repeated identical
			// writes cost no network traffic. ValuesEqual compares null values as well, so a null
			// value can be sent for a key that already exists.
			if (!HasKey(GetCustomProperties(player), key) || !ValuesEqual(value, GetValue(GetCustomProperties(player), key)))
			{
				Photon.Realtime.Player target = player;
				// The table holds only this one key, so the update carries just this entry.
				System.Collections.Hashtable table = CreateTable();
				AddEntry(table, key, value);
				SendCustomProperties(target, table, null, null);
			}
		}
	}
	/// <summary>
	/// A null argument replaces the table with an empty one by direct assignment rather than
	/// through SetCustomProperties. Calls on a remote player's wrapper are ignored.
	/// </summary>
	public void ReplaceProperties(System.Collections.Hashtable properties)
	{
		if (player.IsLocal)
		{
			if (properties == null)
			{
				AssignCustomProperties(player, CreateTable());
			}
			else
			{
				SendCustomProperties(player, properties, null, null);
			}
		}
	}
	/// <summary>
	/// The key is checked first, so a key stored with a null value returns true with a null value,
	/// which sets it apart from an absent key.
	/// </summary>
	public bool TryGetProperty(string key, out object value)
	{
		if (HasKey(GetCustomProperties(player), key))
		{
			value = GetValue(GetCustomProperties(player), key);
			return true;
		}
		value = null;
		return false;
	}
	public bool IsFirstActor
	{
		get
		{
			return GetActorNumber(player) == 1;
		}
	}
	public bool IsLocalPlayer
	{
		get
		{
			return player.IsLocal;
		}
	}
	public int ActorNumber
	{
		get
		{
			return GetActorNumber(player);
		}
	}
	public string NickName
	{
		get
		{
			return GetNickName(player);
		}
		set
		{
			// Setting the nickname through a remote player's wrapper is ignored.
			if (player.IsLocal)
			{
				SetNickName(player, value);
			}
		}
	}
	public bool FlagEnabled
	{
		get
		{
			if (HasKey(GetCustomProperties(player), flagKey))
			{
				// Only the key's presence is checked, so unboxing throws if the stored value is
				// null or not a bool.
				return (bool)GetValue(GetCustomProperties(player), flagKey);
			}
			return false;
		}
		set
		{
			if (player.IsLocal)
			{
				SetLocalProperty(flagKey, value);
			}
		}
	}
	public bool ExtraFlagEnabled
	{
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		get
		{
			if (HasKey(GetCustomProperties(player), Module.p<string>(-718443464)))
			{
				return (bool)GetValue(GetCustomProperties(player), Module.p<string>(-718443464));
			}
			return false;
		}
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		set
		{
			if (player.IsLocal)
			{
				SetLocalProperty(Module.p<string>(-718443464), value);
			}
		}
	}
	public string UserId
	{
		get
		{
			return GetUserId(player);
		}
	}
	public System.Collections.Hashtable CustomProperties
	{
		get
		{
			return GetCustomProperties(player);
		}
	}
	internal static System.Collections.Hashtable GetCustomProperties(Photon.Realtime.Player player)
	{
		return player.CustomProperties;
	}
	internal static bool HasKey(System.Collections.Hashtable table, object key)
	{
		return table.ContainsKey(key);
	}
	internal static object GetValue(System.Collections.Hashtable table, object key)
	{
		return table[key];
	}
	internal static bool ValuesEqual(object left, object right)
	{
		return object.Equals(left, right);
	}
	internal static System.Collections.Hashtable CreateTable()
	{
		return new System.Collections.Hashtable();
	}
	internal static void AddEntry(System.Collections.Hashtable table, object key, object value)
	{
		// Hashtable.Add throws on a duplicate key. SetLocalProperty only adds to a fresh, empty
		// table, so it never hits that case.
		table.Add(key, value);
	}
	internal static bool SendCustomProperties(Photon.Realtime.Player player, System.Collections.Hashtable properties, System.Collections.Hashtable expected, Photon.Realtime.WebFlags webFlags)
	{
		return player.SetCustomProperties(properties, expected, webFlags);
	}
	internal static void AssignCustomProperties(Photon.Realtime.Player player, System.Collections.Hashtable properties)
	{
		player.CustomProperties = properties;
	}
	internal static int GetActorNumber(Photon.Realtime.Player player)
	{
		return player.ActorNumber;
	}
	internal static string GetNickName(Photon.Realtime.Player player)
	{
		return player.NickName;
	}
	internal static void SetNickName(Photon.Realtime.Player player, string nickName)
	{
		player.NickName = nickName;
	}
	internal static string GetUserId(Photon.Realtime.Player player)
	{
		return player.UserId;
	}
}
