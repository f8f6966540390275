/// <summary>
/// Shows a ping-colored tile per enabled region and a dropdown for choosing one. Activate starts a
/// region ping and passes the summary saved from the last run, dropping it if the cloud region has
/// changed since. When pinging finishes, RefreshRegions fills the dropdown, labels each tile with
/// its ping and preselects the best region. Draw colors each tile by ping on every frame. OK raises
/// RegionSelected with the chosen code and closes the screen; Cancel just closes it.
/// </summary>
internal class RegionPingScreen : ScreenBase
{
	private global::PhotonClientComponent photonClient;

	private global::DropDown regionDropDown;

	/// <summary>
	/// Drawn stretched over each region tile's bounds with a color tint, so it serves as a solid
	/// fill.
	/// </summary>
	private global::Microsoft.Xna.Framework.Graphics.Texture2D pixelTexture;

	private readonly int minimumPing;

	/// <summary>
	/// Summary from the last ping run, handed back to the region handler on the next Activate.
	/// </summary>
	private string cachedSummary;

	private string selectedRegionCode;

	private readonly object syncRoot = new object();

	private readonly int highPing = 200;

	private readonly int mediumPing = 110;

	/// <summary>
	/// Cloud region in effect when pinging last started; a change invalidates the cached summary.
	/// </summary>
	private string lastCloudRegion = string.Empty;

	public event global::System.EventHandler<global::System.EventArgs> RegionSelected;

	private global::Photon.Realtime.RegionHandler Regions
	{
		get
		{
			return this.photonClient.Client.RegionHandler;
		}
	}

	public RegionPingScreen(global::Microsoft.Xna.Framework.Game game) : base(game)
	{
	}

	[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	protected override void LoadContent()
	{
		this.LoadLayout(987);
		this.photonClient = (global::PhotonClientComponent)this.GameInstance.Services.GetService(typeof(global::PhotonClientComponent));
		this.regionDropDown = this.GetControl<global::DropDown>("PublicNetworkScene");
		this.pixelTexture = this.loader.Load<global::Microsoft.Xna.Framework.Graphics.Texture2D>(130, (global::ReadContext)null);
		// Seeding both values here means the first Activate can reuse the client's existing
		// summary.
		this.cachedSummary = this.photonClient.Client.RegionHandler.SummaryToCache;
		this.lastCloudRegion = this.photonClient.CloudRegion;
		// Closing the screen empties the dropdown, and Activate clears it again before refilling.
		this.Closing += this.OnReset;
		this.GetControl<global::ImageWidget>("AdministratorEAC").Activated2 += this.OnOkClicked;
		this.GetControl<global::ImageWidget>("AdministratorUAC").Activated2 += this.OnCancelClicked;
	}

	private void OnReset(object sender, global::System.EventArgs e)
	{
		this.regionDropDown.ClearItems();
	}

	public override void Draw(global::TextSpriteBatch spriteBatch)
	{
		base.Draw(spriteBatch);
		foreach (global::ImageBox menuPanel in global::System.Linq.Enumerable.OfType<global::ImageBox>(this.Children))
		{
			// Skips tiles hidden under the open dropdown list, so they don't paint over it.
			if (this.regionDropDown.IsOpen && this.regionDropDown.Bounds.Contains(menuPanel.Bounds))
			{
				continue;
			}
			foreach (global::Photon.Realtime.Region region in this.Regions.EnabledRegions)
			{
				if (region.Code != menuPanel.Name)
				{
					continue;
				}
				global::Microsoft.Xna.Framework.Rectangle rectangle = menuPanel.Bounds;
				// Red is the default and stays for a region not yet pinged.
				global::Microsoft.Xna.Framework.Color self = new global::Microsoft.Xna.Framework.Color(191, 0, 0);
				if (region.WasPinged)
				{
					// The thresholds are checked in rising order and each match overwrites the
					// color, so the highest one reached wins. A 150 ms ping passes 110 but not
					// 200, so it shows gold.
					if (region.Ping >= this.minimumPing)
					{
						self = new global::Microsoft.Xna.Framework.Color(79, 107, 235);
					}
					if (region.Ping >= this.mediumPing)
					{
						self = new global::Microsoft.Xna.Framework.Color(255, 215, 0);
					}
					if (region.Ping >= this.highPing)
					{
						self = new global::Microsoft.Xna.Framework.Color(247, 80, 8);
					}
					// Once pinging has finished, the best region shows green whatever its ping.
					if (!this.Regions.IsPinging && this.Regions.BestRegion.Code == menuPanel.Name)
					{
						self = new global::Microsoft.Xna.Framework.Color(31, 167, 27);
					}
				}
				if ((string)this.regionDropDown.SelectedItem.Tag == region.Code)
				{
					// The region chosen in the dropdown is drawn one pixel larger on every side.
					rectangle.Inflate(1, 1);
				}
				spriteBatch.Draw(this.pixelTexture, rectangle, self);
				// Each tile matches at most one region by code, so the inner loop stops at the
				// first match.
				break;
			}
		}
	}

	public override void Activate()
	{
		base.Activate();
		this.regionDropDown.ClearItems();
		if (!global::System.String.Equals(this.photonClient.CloudRegion, this.lastCloudRegion, global::System.StringComparison.InvariantCultureIgnoreCase))
		{
			this.cachedSummary = global::System.String.Empty;
		}
		// The handler calls OnRegionsPinged when it is done, which passes the result to
		// RefreshRegions.
		this.photonClient.Client.RegionHandler.PingMinimumOfRegions(new global::System.Action<global::Photon.Realtime.RegionHandler>(this.OnRegionsPinged), this.cachedSummary);
		this.lastCloudRegion = this.photonClient.CloudRegion;
	}

	[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private void RefreshRegions(global::Photon.Realtime.RegionHandler sender)
	{
		// Results that arrive after the screen has been deactivated are ignored.
		if (!this.IsActive)
		{
			return;
		}
		this.cachedSummary = sender.SummaryToCache;
		object lockObject = this.syncRoot;
		bool flag = false;
		try
		{
			global::System.Threading.Monitor.Enter(lockObject, ref flag);
			int num = 0;
			global::System.Collections.Generic.List<global::Photon.Realtime.Region>.Enumerator enumerator = sender.EnabledRegions.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					global::Photon.Realtime.Region region = enumerator.Current;
					string text = this.photonClient.ResolveName(region.Code);
					if (!string.IsNullOrEmpty(text))
					{
						this.regionDropDown.AddItem(text, region.Code);
					}
					global::ImageBox imageBox = this.GetControl<global::ImageBox>(region.Code);
					// Tile label is its localized text followed by the ping, for example "… 42
					// ms".
					imageBox.Label = global::Strings.Get(imageBox.RowCount) + string.Format("{0} ms", region.Ping);
					// Selects the best region by default. The index counts the regions added to the
					// list so far, so a region left out of it is neither selected nor counted.
					if (this.photonClient.Client.RegionHandler.BestRegion.Code == region.Code)
					{
						this.regionDropDown.SelectedIndex = num;
					}
					// Given regions A (named), B (unnamed) and best region C (named): A is entry
					// 0, B is not added, and C becomes entry 1 and is selected.
					if (!string.IsNullOrEmpty(text))
					{
						num++;
					}
				}
			}
			finally
			{
				enumerator.Dispose();
			}
		}
		finally
		{
			if (flag)
			{
				global::System.Threading.Monitor.Exit(lockObject);
			}
		}
	}

	private void OnOkClicked(object sender, global::System.EventArgs e)
	{
		audio.PlaySound(7001);
		// With nothing selected, no event is raised, but the screen still closes.
		if (this.regionDropDown.SelectedIndex != -1)
		{
			this.SelectedRegionCode = (string)this.regionDropDown.SelectedItem.Tag;
			global::System.EventHandler<global::System.EventArgs> eventHandler6 = this.RegionSelected;
			if (eventHandler6 != null)
			{
				eventHandler6(this, global::System.EventArgs.Empty);
			}
		}
		this.manager.Remove(this);
	}

	private void OnCancelClicked(object sender, global::System.EventArgs e)
	{
		audio.PlaySound(7002);
		this.manager.Remove(this);
	}

	public string SelectedRegionCode
	{
		get
		{
			return this.selectedRegionCode;
		}
		private set
		{
			this.selectedRegionCode = value;
		}
	}

	private void OnRegionsPinged(global::Photon.Realtime.RegionHandler handler)
	{
		this.RefreshRegions(handler);
	}
}
