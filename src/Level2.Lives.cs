/*
 * Handles level music, pause state shared over the network, and the life counts of tile-typed
 * players. Respawn, AdjustTileCount and ShiftTileCounts change a cell's Lives in this.state and
 * push the new count to currentScene. UpdateActors then ticks the runners that still have lives
 * and, when online, freezes the bungler paired with each one. Pause requests go from
 * SendPauseState through SendNetworkMessage into the codec, and SetPlayState applies a pause
 * locally. AdvanceFrame cycles frameCounter against level.Slot so that one bungler moves per
 * frame.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using LodeRunner.Tiles;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost {
    /// <summary>
    /// Stops every sound first, then leaves the music as it is if the chosen track is already
    /// playing or was the last one chosen. Without MIDI, while IsFalling, and when NextInRange(1,
    /// 11) returns more than 4, it plays the alternate track instead, which is the base number plus
    /// AudioTrackOffset.
    /// </summary>
    private void RefreshMusic() {
        this.soundPlayer.StopAllSounds();
        var audioTracks = this.ChooseAudioTrack();
        if (audioTracks == AudioManager.AudioTracks.None) {
            this.soundPlayer.StopMusic();
            return;
        }

        // The third check matches when the alternate variant of this track is already playing, so
        // the variant is not restarted with the base track.
        if (this.soundPlayer.CurrentTrack == audioTracks || this.currentTrack == audioTracks ||
            (short) this.soundPlayer.CurrentTrack == (short) ((short) audioTracks + AudioTrackOffset)) {
            return;
        }

        this.currentTrack = audioTracks;
        if (!SettingsStore.CurrentSettings.PlayMidi && this.state.IsFalling &&
            NextInRange(GridHelpers.RandomSource, 1, 11) > 4) {
            audioTracks = (AudioManager.AudioTracks) ((short) audioTracks + AudioTrackOffset);
        }

        this.soundPlayer.PlayMusic(audioTracks, false);
        // Under MIDI there is no delay. Otherwise the delay is a roll between AudioTrackOffset and
        // 20, times 1000, so a roll of 7 gives 7000.
        this.musicDelay = SettingsStore.CurrentSettings.PlayMidi ? 0 : NextInRange(GridHelpers.RandomSource, AudioTrackOffset, 20) * 1000;
    }

    /// <summary>
    /// A pending spawn under MIDI means no track. An explicit level track comes next. Otherwise the
    /// track is the style plus 1000, so style 150 gives track 1150, and styles of 1200 or more get
    /// none.
    /// </summary>
    private AudioManager.AudioTracks ChooseAudioTrack() {
        if (SettingsStore.CurrentSettings.PlayMidi && this.hasPendingSpawn)
            return AudioManager.AudioTracks.None;
        if ((short) this.level.Tracks != 0)
            return this.level.Tracks;
        return (short) this.level.Style >= 1200
            ? AudioManager.AudioTracks.None
            : (AudioManager.AudioTracks) ((short) this.level.Style + 1000);
    }

    private void ScheduleTileAction(int w, int h) {
        // The spread object carries the owner and the origin cell into ApplyBlast, which the level
        // calls for each neighbour of (w, h).
        var spread = new BlastSpread { Owner = this, TileX = w, TileY = h };
        this.level.ForEachNeighbor(spread.TileX, spread.TileY, spread.ApplyBlast);
    }

    private void SendPauseState(bool paused) {
        if (this.IsEnabled()) {
            TileTypes tile = default(TileTypes);
            // The tile stays at its default unless the game is online. Online it is the local
            // actor's tile, so peers know who paused.
            if (this.state.CurrentLevel == ConnectionState.ONLINE)
                tile = this.state.GetCellById(this.photonClient.ActorNumber).TileType;
            this.SendNetworkMessage(GameCommand.PauseGame, paused, tile);
        }
    }

    /// <summary>
    /// Repeated states are ignored. While paused, only the tile that paused the game can resume it;
    /// a different tile's unpause is dropped.
    /// </summary>
    private void SetPlayState(bool paused, TileTypes tile) {
        if (this.isPaused == paused) {
            return;
        }

        if (this.isPaused && this.selectedTile != tile) {
            return;
        }

        this.isPaused = paused;
        this.currentScene.IsPaused = paused;
        this.selectedTile = tile;
        if (this.isPaused) {
            if (this.state.CurrentLevel == ConnectionState.ONLINE) {
                this.AddMessage(Strings.Get(20037), this.state.GetCellByType(tile).GetColor(), false);
            }

            this.soundPlayer.PauseAll();
            this.input.DisableRumble();
        } else {
            if (this.state.CurrentLevel == ConnectionState.ONLINE) {
                this.soundPlayer.PlaySound(7004);
            }

            this.soundPlayer.ResumeAll();
            this.input.EnableRumble();
        }
    }

    /// <summary>
    /// The value wraps modulo 65535, not 65536, so 65535 maps to 0 and 70000 maps to 4465.
    /// </summary>
    private ushort ToTileKey(int value) {
        return (ushort) (value % ushort.MaxValue);
    }

    private void SendNetworkMessage(GameCommand command, params object[] args) {
        // A new message is dropped, not queued, while the codec still holds a pending one, and the
        // caller gets no sign of it.
        if (this.codec.PendingCount != 0) {
            return;
        }

        this.codec.EnqueueMessage((byte) command, args);
    }

    private void RegisterSprite(Packet packet) {
        var collector = new TileCollector();
        collector.Item = packet;
        // A new packet Id starts a one-item list. For an Id already present, collector.Collect
        // merges the packet, which it holds as Item.
        this.messageQueues.AddOrUpdate(collector.Item.Id, new List<Packet>() {collector.Item}, collector.Collect);
    }

    private void RegisterSharedSprite(Packet packet) {
        var collector = new ItemCollector();
        collector.Item = packet;
        // Shared packets are recorded only while the state is locked; otherwise they are
        // discarded.
        if (this.state.IsLocked) {
            this.state.packetQueues.AddOrUpdate(collector.Item.Id, new List<Packet>() {collector.Item}, collector.Collect);
        }
    }

    /// <summary>
    /// Each existing cell within one step of center gets a liquid actor, chosen by its tile value
    /// minus 1, placed on the grid. It starts at that column's limit frame, which requires X to be
    /// at least 1 for columnLimits.
    /// </summary>
    private void CacheTilesAround(Point center) {
        foreach (Point index in Level.EnumerateRange(center, 1, 1)) {
            if (!this.cells.ContainsKey(index)) {
                continue;
            }

            int num = this.level.GetTileValue(index.X, index.Y);
            this.cells[index] = TileRules.GetRenderer(TileTypes.Liquid).GetActor(num - 1);
            this.cells[index].Offset = GridHelpers.GridCellToPosition(index.X, index.Y);
            this.cells[index].StartFrame = this.columnLimits[index.X - 1];
            this.cells[index].Play(false);
        }
    }

    private bool CanProceed() {
        if (this.isPending) {
            return false;
        }

        if (this.state.CurrentLevel == ConnectionState.ONLINE) {
            return this.photonClient.Properties.AllPlayersHaveRequiredProperties();
        }

        return true;
    }

    /// <summary>
    /// With force the lives become 0; otherwise they drop by one. Offline play then stops early,
    /// logging if falling or updating state. When no non-bungler lives remain the game ends.
    /// Online, a player with zero lives unfreezes the bungler whose Index is the tile value minus
    /// 1, and for the local player its ActorId is recorded.
    /// </summary>
    public void Respawn(TileTypes tile, bool force = false) {
        var entry = this.state.GetCellByType(tile);
        entry.Lives = force ? 0 : entry.Lives - 1;
        this.currentScene.RemoveTiles(tile, entry.Lives);
        this.currentScene.RedrawTile(tile);
        this.ReleaseTile(tile);
        if (this.state.CurrentLevel == default(ConnectionState)) {
            if (this.state.IsFalling) {
                this.WriteLogEntry();
            } else {
                this.UpdateState(false);
            }

            return;
        }

        if (this.AllBunglersCaught()) {
            if (this.state.IsFalling) {
                this.WriteLogEntry();
            } else {
                this.currentScene.MenuActive = true;
                this.RefreshHud();
            }

            return;
        }

        if (this.state.CurrentLevel == ConnectionState.ONLINE && entry.Lives == 0) {
            int index = (int) entry.TileType - 1;
            foreach (var bungler in this.Entities.OfType<BunglerController>()) {
                if (bungler.Index != index) {
                    continue;
                }

                bungler.IsFrozen2 = false;
                if (entry.IsLocal) {
                    this.lastIndex = bungler.ActorId;
                    break;
                }
            }
        }

        this.UpdateActors();
    }

    /// <summary>
    /// Bungler cells are left out of the sum, and an empty cell list also counts as all caught.
    /// </summary>
    private bool AllBunglersCaught() {
        var remaining = 0;
        foreach (var entry in this.state.cells) {
            if (entry.TileType != TileTypes.Bungler) {
                remaining += entry.Lives;
            }
        }

        return remaining == 0;
    }

    private Actor FindActorOfType(TileTypes tile) {
        return this.Entities.FirstOrDefault(actor => actor.TileType == tile);
    }

    /// <summary>
    /// Only the bungler whose ActorId equals Mode plus frameCounter stays unfrozen. With Mode 2 and
    /// counter 1, only ActorId 3 moves. Force freezes every bungler and resets the counter, and the
    /// counter also wraps to 0 on reaching Slot.
    /// </summary>
    private void AdvanceFrame(bool force = false) {
        var num = this.level.Mode + this.frameCounter;
        var enemiesByTile = this.Entities.OfType<BunglerController>();

        foreach (BunglerController bungler in enemiesByTile) {
            bungler.IsFrozen2 = force || num != bungler.ActorId;
        }

        ++this.frameCounter;
        if (this.frameCounter == this.level.Slot | force) {
            this.frameCounter = 0;
        }
    }

    private void ClearMarks() {
        foreach (var bungler in this.Entities.OfType<BunglerController>()) {
            bungler.IsBusy = false;
        }
    }

    /// <summary>
    /// Bungler counts never change here, and value defaults to one added life.
    /// </summary>
    private void AdjustTileCount(TileTypes tile, int value = 1) {
        if (tile == TileTypes.Bungler) {
            return;
        }

        var entry = this.state.GetCellByType(tile);
        entry.Lives += value;
        this.currentScene.RemoveTiles(tile, entry.Lives);
        this.UpdateActors();
    }

    /// <summary>
    /// Runners without lives are skipped. Online, the local runner's ActorId is recorded, and the
    /// first bungler with Index equal to the tile value minus 1 is frozen.
    /// </summary>
    private void UpdateActors() {
        foreach (RunnerActor current in this.Entities.OfType<RunnerActor>()) {
            var entry = this.state.GetCellByType(current.TileType);
            if (entry.Lives <= 0) {
                continue;
            }

            current.ProcessPuzzleTick();
            if (this.state.CurrentLevel != ConnectionState.ONLINE) {
                continue;
            }

            if (entry.IsLocal) {
                this.lastIndex = current.ActorId;
            }

            int num = (int) entry.TileType - 1;
            foreach (BunglerController bungler in this.Entities.OfType<BunglerController>()) {
                if (bungler.Index == num) {
                    bungler.IsFrozen2 = true;
                    break;
                }
            }
        }
    }

    private void ShiftTileCounts(TileTypes from, TileTypes to) {
        // A life moves from one tile to another only outside the default connection state, and
        // only if the donor has at least two, so the donor always keeps one.
        if (this.state.CurrentLevel == default(ConnectionState) || this.state.GetCellByType(from).Lives <= 1) {
            return;
        }
        this.AdjustTileCount(from, -1);
        this.AdjustTileCount(to);
    }

    private void ResetCounters() {
        // Each cell's counters are zeroed and the scene is told the zero count per tile.
        foreach (var entry in this.state.cells) {
            entry.Count = 0;
            entry.Collected = 0;
            this.currentScene.AddTiles(entry.TileType, entry.Count);
        }
    }

    public void ForwardTileChange(TileTypes tile, TileTypes other) {
        this.currentScene.SwapTiles(tile, other);
    }
}
