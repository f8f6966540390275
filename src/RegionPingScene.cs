/*
 * Shows a draggable panel where the player picks a server region from a list, while map sprites
 * named by region code are tinted by each region's ping. Initialization wires the buttons and
 * caches the region summary and cloud region. Uninitialize starts a new ping round, reusing the
 * cached summary only if the cloud region is unchanged. The ping callback fills the list and
 * sprite labels and preselects the best region. Confirm stores the chosen code and raises Changed
 * before closing, while Draw reads the handler's live ping state on every frame.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Photon.Realtime;

internal class RegionPingScene : DraggablePanel
{
    /// <summary>
    /// Taken from the game services in OnInitialize, and every other member uses it, so
    /// OnInitialize must run first.
    /// </summary>
    private PhotonNetworkComponent _network;

    private ListMenu _regionList;

    private Texture2D _highlightTexture;

    private readonly int _pingLimit;

    /// <summary>
    /// Cached ping summary handed back to PingMinimumOfRegions; it is cleared when the cloud region
    /// changes so results from another cloud are not reused.
    /// </summary>
    private string _regionSummary;

    private string _currentRegionCode;

    private RegionHandler CurrentRegionHandler
    {
        get
        {
            return this._network.Client.RegionHandler;
        }
    }

    public event EventHandler<EventArgs> Changed;

    /// <summary>
    /// Serializes the list rebuild in UpdateRegions.
    /// </summary>
    private readonly object _syncRoot = new object();

    /// <summary>
    /// Ping thresholds for the tint: a ping at or above 110 turns yellow, and at or above 200 turns
    /// orange.
    /// </summary>
    private readonly int _highPing = 200;

    private readonly int _mediumPing = 110;

    /// <summary>
    /// Cloud region seen at the last initialize or ping start, compared in Uninitialize to detect a
    /// change.
    /// </summary>
    private string _previousCloudRegion = string.Empty;

    public RegionPingScene(Game b) : base(b)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnInitialize()
    {
        this._network = (PhotonNetworkComponent)this.Game.Services.GetService(typeof(PhotonNetworkComponent));
        this.LoadResource(987);
        this.FindChild<Button>(Module.s<string>(1697443113)).Ticked += new EventHandler<EventArgs>(this.OnConfirmTicked);
        this.FindChild<Button>(Module.q<string>(234464343)).Ticked += new EventHandler<EventArgs>(this.OnBackTicked);
        this._regionList = this.FindChild<ListMenu>(Module.q<string>(1008825925));
        this._highlightTexture = this.Content.Load<Texture2D>(130, null);
        this._regionSummary = this._network.Client.RegionHandler.SummaryToCache;
        this._previousCloudRegion = this._network.CloudRegion;
        this.Hidden += new EventHandler<EventArgs>(this.OnHidden);
    }

    private void OnHidden(object b, EventArgs A_2)
    {
        this._regionList.ClearItems();
    }

    public override void Draw(DrawContext b)
    {
        base.Draw(b);
        // Only sprites whose Name equals an enabled region code get a highlight; other sprites are
        // left as drawn.
        foreach (ImageSprite sprite in this.children.OfType<ImageSprite>())
        {
            // While the list layout is pending, sprites lying inside the list bounds are skipped.
            if (this._regionList.LayoutPending && this._regionList.Bounds.Contains(sprite.Bounds))
            {
                continue;
            }
            foreach (Region region in this.CurrentRegionHandler.EnabledRegions)
            {
                if (region.Code != sprite.Name)
                {
                    continue;
                }
                Rectangle rectangle = sprite.Bounds;
                // Red is the starting tint, which a region that was never pinged keeps.
                Color color = new Color(191, 0, 0);
                if (region.WasPinged)
                {
                    // When a _pingLimit is set, a region whose ping reaches it gets no highlight at
                    // all; the break skips the draw for this sprite.
                    if (this._pingLimit > 0 && region.Ping >= this._pingLimit)
                    {
                        break;
                    }
                    // Later checks overwrite earlier ones: a ping of 250 meets both thresholds and
                    // ends orange, while 150 ends yellow. The best region turns green instead once
                    // pinging has finished.
                    if (region.Ping >= this._mediumPing)
                    {
                        color = new Color(255, 215, 0);
                    }
                    if (region.Ping >= this._highPing)
                    {
                        color = new Color(247, 80, 8);
                    }
                    if (!this.CurrentRegionHandler.IsPinging && this.CurrentRegionHandler.BestRegion.Code == sprite.Name)
                    {
                        color = new Color(31, 167, 27);
                    }
                }
                // The selected region's highlight grows one pixel on each side, so a 40x20
                // rectangle becomes 42x22.
                if ((string)this._regionList.SelectedItem.Value == region.Code)
                {
                    rectangle.Inflate(1, 1);
                }
                b.Draw(this._highlightTexture, rectangle, color);
                // Stops after the first matching region, so each sprite is drawn at most once.
                break;
            }
        }
    }

    public override void Uninitialize()
    {
        base.Uninitialize();
        this._regionList.ClearItems();
        // Region names are compared ignoring case.
        if (!string.Equals(this._network.CloudRegion, this._previousCloudRegion, StringComparison.InvariantCultureIgnoreCase))
        {
            this._regionSummary = string.Empty;
        }
        // OnRegionsPinged receives the handler when the ping round completes.
        this._network.Client.RegionHandler.PingMinimumOfRegions(new Action<RegionHandler>(this.OnRegionsPinged), this._regionSummary);
        this._previousCloudRegion = this._network.CloudRegion;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRegions(RegionHandler b)
    {
        // Results that arrive while the panel is disabled are dropped.
        if (!this.IsEnabled)
        {
            return;
        }
        this._regionSummary = b.SummaryToCache;
        lock (this._syncRoot)
        {
            int index = 0;
            foreach (Region region in b.EnabledRegions)
            {
                string name = this._network.ParseCommand(region.Code);
                // Regions with no display name are skipped without advancing index, so index stays
                // equal to the list position.
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                this._regionList.AddItem(name, region.Code);
                ImageSprite sprite = this.FindChild<ImageSprite>(region.Code);
                // The label is the localized text for the sprite's Layer followed by the formatted
                // ping.
                sprite.Text = Strings.Get(sprite.Layer) + string.Format(Module.q<string>(-1916968831), region.Ping);
                if (this._network.Client.RegionHandler.BestRegion.Code == region.Code)
                {
                    this._regionList.SelectedIndex = index;
                }
                index++;
            }
        }
    }

    private void OnConfirmTicked(object b, EventArgs A_2)
    {
        this.Audio.Play(7001);
        // A value of -1 means nothing is selected; the code is then not stored and Changed is not
        // raised, but the panel still closes.
        if (this._regionList.SelectedIndex != -1)
        {
            this.CurrentRegionCode = (string)this._regionList.SelectedItem.Value;
            EventHandler<EventArgs> handler = this.Changed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        this.Scene.Close(this);
    }

    private void OnBackTicked(object b, EventArgs A_2)
    {
        this.Audio.Play(7002);
        this.Scene.Close(this);
    }

    /// <summary>
    /// Set only when a selection is confirmed.
    /// </summary>
    public string CurrentRegionCode
    {
        get
        {
            return this._currentRegionCode;
        }
        private set
        {
            this._currentRegionCode = value;
        }
    }

    private void OnRegionsPinged(RegionHandler b)
    {
        this.UpdateRegions(b);
    }
}
