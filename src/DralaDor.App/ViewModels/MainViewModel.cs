/*
 * Main view model that links the catalog service, the playback service, the play queue and the
 * local library store to the bound UI. The constructor loads the saved PlayerState and applies it
 * to the observable settings. It also hooks every player event through the UI dispatcher.
 * LoadAsync fills the song collections, gives the store an id-to-song resolver and restores the
 * last session once. StartCurrent is the shared path that takes the queue's current song, updates
 * the now-playing fields, loads the player, saves state and fetches lyrics. SaveState writes
 * settings and the queue to PlayerState, and _resumeUpdated decides whether a resume from another
 * device is newer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using DralaDor.App.Services;
using DralaDor.Api.Account;
using DralaDor.Core;
using DralaDor.Core.Models;
using DralaDor.Playback;
using System.Collections.ObjectModel;

namespace DralaDor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ICatalogService _catalog;
    private readonly IPlaybackService _player;
    private readonly PlayQueue _queue;
    /// <summary>
    /// Captured on the thread that builds the view model; player callbacks are posted through it
    /// with TryEnqueue, so bound properties and collections change on that thread.
    /// </summary>
    private readonly DispatcherQueue _dq;
    private readonly LibraryStore _store;
    private readonly StorageOptions _storage;
    private readonly PlayerState _state;
    /// <summary>
    /// Set by the first RestoreSession, even when it restores nothing; until then SaveState leaves
    /// the saved queue, current id and position alone, so an early save cannot replace the last
    /// session with an empty queue.
    /// </summary>
    private bool _restored;
    /// <summary>
    /// Blocks SaveState while the constructor assigns settings; their change handlers call
    /// SaveState, and without this flag they would write a half-applied state back to disk.
    /// </summary>
    private bool _stateLoaded;
    /// <summary>
    /// Full catalog, empty until LoadAsync succeeds; search, auto-start, restore and remote resume
    /// all read it.
    /// </summary>
    private List<Song> _all = new();

    [ObservableProperty] private bool deskLyricsOn;
    [ObservableProperty] private bool deskLyricsLocked;
    [ObservableProperty] private double deskLyricsFontSize = 30;
    [ObservableProperty] private int deskLyricsColorIndex;
    public static readonly string[] DeskColors = { "#FFFF6FAE", "#FFB59CFF", "#FFFFFFFF", "#FFFFD54F", "#FF4DD0E1" };
    /// <summary>
    /// An out-of-range index is clamped to the nearest end, so 7 gives the last colour and -1 gives
    /// the first.
    /// </summary>
    public string DeskLyricsColor => DeskColors[Math.Clamp(DeskLyricsColorIndex, 0, DeskColors.Length - 1)];
    [ObservableProperty] private bool showTray = true;

    public PlayerState State => _state;
    /// <summary>
    /// Builds the two desktop-lyric lines. With no lyrics it shows title and singer, and before the
    /// first timed line (index -1) it shows title and the first line. Otherwise it shows the
    /// current and the following line; with 3 lines and index 2 the result is (Lyrics[2], "").
    /// </summary>
    public (string Cur, string Next) DeskLines() { int i = CurrentLyricIndex;
        if (Lyrics.Count == 0) return (NowTitle ?? "", NowSinger ?? "");
        if (i < 0) return (NowTitle ?? "", Lyrics[0].Text);
        return (Lyrics[i].Text, i + 1 < Lyrics.Count ? Lyrics[i + 1].Text : ""); }

    [ObservableProperty] private string status = "正在加载曲库…";
    [ObservableProperty] private string catalogInfo = "";
    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private string searchSummary = "输入歌名、歌手或风格";
    /// <summary>
    /// NowHasMv reads CurrentSong, so it is announced whenever the song changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NowHasMv))] private Song? currentSong;
    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private string playGlyph = "\uE768";
    [ObservableProperty] private double positionSeconds;
    /// <summary>
    /// Starts at 1 and stays positive: StartCurrent clamps it with Math.Max(1, …) and OnPosition
    /// only overwrites it with a positive duration.
    /// </summary>
    [ObservableProperty] private double durationSeconds = 1;
    [ObservableProperty] private string positionText = "0:00";
    [ObservableProperty] private string durationText = "0:00";
    /// <summary>
    /// -1 means no lyric line has been reached yet, or there are no lyrics.
    /// </summary>
    [ObservableProperty] private int currentLyricIndex = -1;
    [ObservableProperty] private string nowTitle = "未在播放";
    [ObservableProperty] private string nowSinger = "选择一首歌开始";
    [ObservableProperty] private ImageSource? nowCover;
    [ObservableProperty] private string nowFormat = "";
    [ObservableProperty] private string favoriteGlyph = "\uEB51";
    [ObservableProperty] private string hotkeyInfo = "";
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool hasCatalogError;
    [ObservableProperty] private string catalogError = "";
    [ObservableProperty] private bool isLyricsLoading;
    [ObservableProperty] private bool hasPlaybackError;
    [ObservableProperty] private string playbackError = "";
    [ObservableProperty] private double volume = 80;
    [ObservableProperty] private bool shuffle;
    [ObservableProperty] private RepeatMode repeat = RepeatMode.All;
    [ObservableProperty] private string repeatGlyph = "\uE8EE";
    [ObservableProperty] private string repeatTip = "列表循环";
    [ObservableProperty] private bool isBuffering;
    [ObservableProperty] private string volumeGlyph = "\uE767";
    [ObservableProperty] private string theme = "Default";
    [ObservableProperty] private string dataInfo = "";
    [ObservableProperty] private string lastTtfa = "";

    public ObservableCollection<Song> Songs { get; } = new();
    public ObservableCollection<Song> Latest { get; } = new();
    public ObservableCollection<Song> SearchResults { get; } = new();
    public ObservableCollection<LyricLine> Lyrics { get; } = new();
    public ObservableCollection<Song> Favorites { get; } = new();
    public ObservableCollection<Song> History { get; } = new();
    public ObservableCollection<Playlist> Playlists { get; } = new();
    public ObservableCollection<Song> PlaylistSongs { get; } = new();

    [ObservableProperty] private string newPlaylistName = "";
    [ObservableProperty] private Playlist? selectedPlaylist;

    public BrandOptions Brand { get; }
    public AccountService Account { get; }
    /// <summary>
    /// Time of the last local change of song or whole-second position; ApplyRemoteResume accepts a
    /// remote state only when it is strictly newer than this.
    /// </summary>
    private DateTimeOffset _resumeUpdated = DateTimeOffset.UtcNow;

    public MainViewModel(ICatalogService catalog, IPlaybackService player, PlayQueue queue,
        LibraryStore store, BrandOptions brand, StorageOptions storage, AccountService account)
    {
        Account = account;
        // The resume delegates are handed out before _dq is assigned; the applier lambda reads _dq
        // only when the store calls it, not here.
        store.ResumeProvider = LocalResume;
        store.ResumeApplier = r => _dq.TryEnqueue(() => ApplyRemoteResume(r));
        // Errors while refreshing after an account sync are swallowed so the sync event does not
        // throw into its sender.
        account.Synced += (_, _) => { try { RefreshMine(); } catch { } };
        _catalog = catalog; _player = player; _queue = queue; _store = store;
        Brand = brand; _storage = storage;
        _dq = DispatcherQueue.GetForCurrentThread();
        _state = PlayerState.Load(storage.StatePath);
        // PlayerState keeps volume as 0–1 while the UI uses 0–100, so a saved 0.8 becomes 80.
        Volume = _state.Volume * 100; Shuffle = _state.Shuffle; Repeat = _state.Repeat; Theme = _state.Theme;
        // Set explicitly because OnVolumeChanged does not run when the saved volume equals the
        // default 80, and the player would then keep its own volume.
        _player.Volume = Volume / 100;
        DeskLyricsOn = _state.DeskLyrics; DeskLyricsLocked = _state.DeskLyricsLocked;
        DeskLyricsFontSize = _state.DeskLyricsFontSize;
        // IndexOf gives -1 for a colour that is not in DeskColors; Math.Max maps that to the first
        // entry.
        DeskLyricsColorIndex = Math.Max(0, Array.IndexOf(DeskColors, _state.DeskLyricsColor));
        ShowTray = _state.ShowTray;
        _stateLoaded = true;
        DataInfo = $"数据目录：{storage.DataDir}" + (store.MigrationNote is { } n ? "\n" + n : "");

        // A playing state also clears any shown playback error and refreshes the format text from
        // the player.
        _player.StateChanged += (_, playing) => _dq.TryEnqueue(() => { IsPlaying = playing;
            PlayGlyph = playing ? "\uE769" : "\uE768"; NowFormat = _player.CurrentFormat ?? "";
            if (playing) HasPlaybackError = false; });
        _player.BufferingChanged += (_, buffering) => _dq.TryEnqueue(() => IsBuffering = buffering);
        // FirstAudio exists only on the concrete MediaPlayerService. Its handler shows the time to
        // first audio and appends a tab-separated line to ttfa.log, ignoring write errors. It then
        // prefetches the next queued song.
        if (_player is Playback.MediaPlayerService mp)
            mp.FirstAudio += (_, r) => _dq.TryEnqueue(() => {
                LastTtfa = $"首播耗时 {r.ttfa.TotalMilliseconds:F0} ms（{r.source}）";
                try { System.IO.File.AppendAllText(System.IO.Path.Combine(_storage.DataDir, "ttfa.log"),
                    $"{DateTimeOffset.Now:o}\t{(App.Legacy ? "legacy" : "new")}\t{r.source}\t{r.ttfa.TotalMilliseconds:F0}\t{r.songId}\n"); } catch { }
                var nxt = PeekNext(); if (nxt != null) _player.Prefetch(nxt); });
        _player.PositionChanged += (_, p) => _dq.TryEnqueue(() => OnPosition(p));
        // Track end advances with MoveNext(false), while the Next command passes true; when it
        // returns null nothing new starts and playback stays stopped.
        _player.MediaEnded += (_, _) => _dq.TryEnqueue(() => { if (_queue.MoveNext(false) != null) StartCurrent(); });
        _player.NextRequested += (_, _) => _dq.TryEnqueue(Next);
        _player.PreviousRequested += (_, _) => _dq.TryEnqueue(Previous);
        // NowTitle is read when the failure is handled, so the message names the song shown at
        // that moment.
        _player.Failed += (_, msg) => _dq.TryEnqueue(() => { PlaybackError = $"无法播放「{NowTitle}」：{msg}"; HasPlaybackError = true; });
        // A library-store failure at startup is appended to DataInfo instead of escaping the
        // constructor.
        try { RefreshMine(); } catch (Exception ex) { DataInfo += "\n本地数据库错误：" + ex.Message; }
    }

    /// <summary>
    /// These settings are persisted, so every change calls SaveState (which does nothing until
    /// _stateLoaded is set).
    /// </summary>
    partial void OnDeskLyricsOnChanged(bool value) => SaveState();
    partial void OnDeskLyricsLockedChanged(bool value) => SaveState();
    partial void OnDeskLyricsFontSizeChanged(double value) => SaveState();
    partial void OnDeskLyricsColorIndexChanged(int value) => SaveState();
    partial void OnShowTrayChanged(bool value) => SaveState();
    partial void OnThemeChanged(string value) => SaveState();
    partial void OnSearchTextChanged(string value) => ApplySearch();
    /// <summary>
    /// IsNotPlaying is computed, so its change must be raised by hand whenever IsPlaying changes.
    /// </summary>
    partial void OnIsPlayingChanged(bool value) => OnPropertyChanged(nameof(IsNotPlaying));

    partial void OnVolumeChanged(double value)
    {
        _player.Volume = value / 100;
        // Four volume bands: 0 or below, below 34, below 67, and the rest; 50 falls in the third
        // band.
        VolumeGlyph = value <= 0 ? "\uE74F" : value < 34 ? "\uE993" : value < 67 ? "\uE994" : "\uE767";
    }

    partial void OnShuffleChanged(bool value)
    {
        _queue.Shuffle = value;
        // Shuffle can change whether next/previous are possible, so the command CanExecute states
        // are refreshed.
        RefreshTransport();
    }

    partial void OnRepeatChanged(RepeatMode value)
    {
        _queue.Repeat = value;
        RefreshTransport();
        (RepeatGlyph, RepeatTip) = value switch
        {
            RepeatMode.Off => ("\uE8AB", "顺序播放"),
            RepeatMode.One => ("\uE8ED", "单曲循环"),
            _ => ("\uE8EE", "列表循环"),
        };
    }

    private void OnPosition(PlaybackPosition p)
    {
        PositionSeconds = p.Position.TotalSeconds;
        // A zero duration from the player keeps the catalog duration set by StartCurrent.
        if (p.Duration.TotalSeconds > 0) { DurationSeconds = p.Duration.TotalSeconds; DurationText = Ui.Time(DurationSeconds); }
        PositionText = Ui.Time(PositionSeconds);
        int idx = LyricsParser.FindLineIndex(Lyrics, PositionSeconds);
        // Only raises a change when the line actually moves, not on every position tick.
        if (idx != CurrentLyricIndex) CurrentLyricIndex = idx;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // Re-entrancy guard: a second call while a load is running returns at once.
        if (IsLoading) return;
        IsLoading = true; HasCatalogError = false; Status = "正在加载曲库…";
        try
        {
            var catalog = await _catalog.GetCatalogAsync();
            _all = catalog.Songs;
            // Duplicate ids keep their first song; the store uses the resolver to turn stored ids
            // back into catalog songs.
            var byId = _all.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());
            _store.Resolver = id => byId.TryGetValue(id, out var s) ? s : null;
            Songs.Clear(); foreach (var s in _all) Songs.Add(s);
            // The twelve songs with the latest PublishedAt, newest first.
            Latest.Clear(); foreach (var s in _all.OrderByDescending(s => s.PublishedAt).Take(12)) Latest.Add(s);
            var src = _catalog.ActiveRegion == Region.China ? "国内节点 cn-catalog.example" : "海外节点 global-catalog.example";

            Status = $"共 {_all.Count} 首歌曲 · {src}";
            CatalogInfo = $"{src}\n曲库版本 {catalog.Version}\n更新时间 {catalog.UpdatedAt:yyyy-MM-dd HH:mm}";
            // Re-runs any search typed before the catalog arrived; RestoreSession acts only on the
            // first successful load.
            ApplySearch();
            RestoreSession();
        }
        catch (Exception ex)
        {
            Status = "曲库加载失败";
            // The inner exception's message is preferred when there is one.
            CatalogError = "无法连接曲库（国内和海外节点都失败）。请检查网络后重试。\n" + (ex.InnerException?.Message ?? ex.Message);
            HasCatalogError = true;
        }
        finally { IsLoading = false; }
    }

    public Song? NextInQueue => PeekNext();

    private Song? PeekNext() => _queue.PeekNext();

    /// <summary>恢复上次会话：在上次的歌曲和位置处恢复（不自动开播）。</summary>
    private void RestoreSession()
    {
        // Runs at most once per view model, even if LoadAsync is retried.
        if (_restored) return;
        _restored = true;
        if (App.AutoPlay && _all.Count > 0)
        {
            // In bench mode a random start index is picked from [0, max(1, n-2)); with 10 songs
            // that is 0 to 7. Otherwise the first song starts, with the whole catalog as the
            // queue.
            var song = App.Bench ? _all.Skip(Random.Shared.Next(Math.Max(1, _all.Count - 2))).First() : _all[0];
            PlaySong(song, _all);
            return;
        }
        // Resolve matches the saved queue ids against the catalog; an empty list or a negative
        // index means there is nothing to restore.
        var (items, idx) = _state.Resolve(_all);
        if (items.Count == 0 || idx < 0) return;
        _queue.SetQueue(items, idx);
        // Reloads the last song paused at its saved position.
        StartCurrent(autoPlay: false, start: _state.PositionSeconds);
    }

    /// <summary>
    /// Case-insensitive substring match; a null field never matches.
    /// </summary>
    private static bool Has(string? s, string q) => s?.Contains(q, StringComparison.OrdinalIgnoreCase) == true;

    private void ApplySearch()
    {
        SearchResults.Clear();
        var q = SearchText.Trim();
        // A blank or whitespace-only query leaves the results empty and shows the hint.
        if (q.Length == 0) { SearchSummary = "输入歌名、歌手或风格"; return; }
        // A song matches when any of title, original title, singer or genre contains the query.
        foreach (var s in _all.Where(s => Has(s.Title, q) || Has(s.TitleOriginal, q) || Has(s.Singer, q) || Has(s.Genre, q)))
            SearchResults.Add(s);
        SearchSummary = SearchResults.Count == 0
            ? "没有找到匹配的歌曲"
            : $"找到 {SearchResults.Count} 首";
    }

    public void PlaySong(Song song, IEnumerable<Song> context)
    {
        var list = context.ToList();
        // A song missing from the context gives IndexOf -1, so the queue starts at index 0.
        _queue.SetQueue(list, Math.Max(0, list.IndexOf(song)));
        StartCurrent(autoPlay: true);
    }

    private void StartCurrent(bool autoPlay = true, double start = 0)
    {
        var c = _queue.Current;
        if (c is null) return;
        // Clears any error from the previous song before the new one loads.
        HasPlaybackError = false;

        CurrentSong = c;
        RefreshTransport();
        NowTitle = c.Title;
        NowSinger = c.Singer;
        NowCover = Ui.Img(c.Cover);
        // A catalog duration of 0 is shown as 1 second for the position range, while the text
        // still uses the raw value.
        DurationSeconds = Math.Max(1, c.DurationSec);
        DurationText = Ui.Dur(c.DurationSec);
        PositionSeconds = start;
        PositionText = Ui.Time(start);
        _player.Load(c, autoPlay, TimeSpan.FromSeconds(start));
        // History is recorded only for songs that start playing, so a paused session restore does
        // not add an entry.
        if (autoPlay) { try { _store.AddHistory(c); } catch { } }
        // Refreshes the favourites and playlists, which also updates the favourite glyph for the
        // new song.
        try { RefreshMine(); } catch { }
        SaveState();
        // Not awaited; LoadLyricsAsync checks CurrentSong itself to drop stale results.
        LoadLyricsAsync(c);
    }

    private async Task LoadLyricsAsync(Song s)
    {
        Lyrics.Clear(); CurrentLyricIndex = -1; IsLyricsLoading = true;
        try
        {
            var lines = await _catalog.GetLyricsAsync(s);
            // If another song was started while the lyrics were loading, these lines are
            // discarded.
            if (!ReferenceEquals(CurrentSong, s)) return;
            foreach (var l in lines) Lyrics.Add(l);
            // A placeholder line at 0 s is added so the lyrics view is never empty.
            if (Lyrics.Count == 0) Lyrics.Add(new LyricLine(0, "暂无歌词"));
        }
        finally { if (ReferenceEquals(CurrentSong, s)) IsLyricsLoading = false; }
    }

    [RelayCommand]
    private void TogglePlay()
    {
        // While an MV is active, play/pause goes to the MV through MvToggleRequested instead of
        // the audio player.
        if (IsMvActive) { MvToggleRequested?.Invoke(); return; }
        // With nothing loaded, this starts the first catalog song and queues the whole catalog.
        if (CurrentSong is null) { if (_all.Count > 0) PlaySong(_all[0], _all); return; }
        _player.TogglePlayPause();
    }

    [RelayCommand(CanExecute = nameof(CanNext))]
    private void Next()
    {
        if (IsMvActive) return; // 全屏 MV 时禁用切歌
        // Passes true for a user skip, unlike track end, which passes false.
        if (_queue.MoveNext(true) != null) StartCurrent(autoPlay: true);
    }

    private bool CanNext() => _queue.CanMoveNext;
    private bool CanPrevious() => _queue.CanMovePrevious;
    private void RefreshTransport() { NextCommand.NotifyCanExecuteChanged(); PreviousCommand.NotifyCanExecuteChanged(); }
    public bool IsNotPlaying => !IsPlaying;

    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private void Previous()
    {
        if (IsMvActive) return;
        // More than 3 s into a song restarts it; at 3.5 s it seeks to 0, while at 2 s it moves to
        // the previous song.
        if (PositionSeconds > 3) { Seek(0); return; }
        if (_queue.MovePrevious() != null) StartCurrent(autoPlay: true);
    }

    [RelayCommand]
    private void RetryPlayback()
    {
        // Reloads the current song and resumes from the last reported position.
        if (CurrentSong != null) StartCurrent(autoPlay: true, start: PositionSeconds);
    }

    [RelayCommand]
    private void ToggleShuffle() => Shuffle = !Shuffle;

    [RelayCommand]
    private void CycleRepeat()
        => Repeat = Repeat == RepeatMode.All ? RepeatMode.One : Repeat == RepeatMode.One ? RepeatMode.Off : RepeatMode.All;

    public void Seek(double seconds) => _player.Seek(TimeSpan.FromSeconds(seconds));

    public void SaveState()
    {
        // _state is also read by property handlers, so this guards against calls before the
        // constructor finishes.
        if (_state is null || !_stateLoaded) return;
        if (CurrentSong is not null)
        {
            // The key uses whole seconds, so 12.3 s and 12.9 s give the same key and leave
            // _resumeUpdated unchanged.
            var key = $"{CurrentSong.Id}|{(long)PositionSeconds}";
            if (key != _lastResumeKey) { _lastResumeKey = key; _resumeUpdated = DateTimeOffset.UtcNow; }
            // The store keeps the position in milliseconds; store errors are ignored.
            try { _store.UpdateLastPosition(CurrentSong.Id, (long)(PositionSeconds * 1000)); } catch { }
        }
        // Before the first restore, the saved session is left intact.
        if (_restored)
        {
            _state.QueueIds = _queue.Items.Select(s => s.Id).ToList();
            _state.CurrentId = CurrentSong?.Id;
            _state.PositionSeconds = PositionSeconds;
        }
        _state.Volume = Volume / 100; _state.Shuffle = Shuffle; _state.Repeat = Repeat; _state.Theme = Theme;
        _state.DeskLyrics = DeskLyricsOn; _state.DeskLyricsLocked = DeskLyricsLocked;
        _state.DeskLyricsFontSize = DeskLyricsFontSize; _state.DeskLyricsColor = DeskLyricsColor; _state.ShowTray = ShowTray;
        // Disk errors while saving are ignored.
        try { _state.Save(_storage.StatePath); } catch { }
    }

    private void RefreshMine()
    {
        Favorites.Clear(); foreach (var f in _store.Favorites()) Favorites.Add(f);
        // History is limited to the 100 entries the store returns.
        History.Clear(); foreach (var h in _store.History(100)) History.Add(h);
        RefreshPlaylists();
        FavoriteGlyph = CurrentSong is not null && _store.IsFavorite(CurrentSong.Id) ? "\uEB52" : "\uEB51";
    }

    [RelayCommand]
    private void ToggleFavorite()
    {
        if (CurrentSong is null) return;
        // Flips the stored favourite flag and then reloads the lists and the glyph.
        _store.SetFavorite(CurrentSong, !_store.IsFavorite(CurrentSong.Id));
        RefreshMine();
    }

    // ---------- MV ----------
    public event EventHandler<Song>? MvRequested;
    public event Action? MvToggleRequested;

    public bool NowHasMv => CurrentSong?.HasMv == true;

    /// <summary>
    /// Kept as text in PlayerState and parsed on each read; setting it saves at once.
    /// </summary>
    public Core.Models.MvQuality MvQuality
    {
        get => Core.Models.MvQualityPolicy.Parse(_state.MvQuality);
        set { _state.MvQuality = Core.Models.MvQualityPolicy.Format(value); SaveState(); }
    }

    /// <summary>
    /// Songs without an MV are ignored.
    /// </summary>
    public void RequestMv(Song song) { if (song.HasMv) MvRequested?.Invoke(this, song); }

    [RelayCommand]
    private void OpenNowMv() { if (CurrentSong is { } s) RequestMv(s); }

    [ObservableProperty] private bool isMvActive;
    [ObservableProperty] private bool mvFullscreen;
    private bool _mvResume;
    private double _mvPos;
    private Song? _mvAudioSong;

    public void BeginMv()
    {
        if (IsMvActive) return;
        // Remembers the song, position and play state so that EndMv can put the audio back.
        _mvAudioSong = CurrentSong; _mvPos = PositionSeconds; _mvResume = _player.IsPlaying;
        if (_player.IsPlaying) _player.TogglePlayPause();
        // System media controls are turned off during the MV and turned back on in EndMv.
        _player.SetSystemControlsEnabled(false);
        IsMvActive = true;
    }

    public void EndMv()
    {
        if (!IsMvActive) return;
        MvFullscreen = false; IsMvActive = false;
        _player.SetSystemControlsEnabled(true);
        // Audio is restored only if the same song instance is still current.
        if (_mvAudioSong is not null && ReferenceEquals(CurrentSong, _mvAudioSong))
        {
            Seek(_mvPos);
            // Resumes only if audio was playing when the MV began.
            if (_mvResume && !_player.IsPlaying) _player.TogglePlayPause();
        }
    }

    public void OnHotkey(Services.HotkeyService.Action a)
    {
        // Other hotkey actions are ignored here.
        switch (a)
        {
            case Services.HotkeyService.Action.PlayPause: TogglePlay(); break;
            case Services.HotkeyService.Action.Next: Next(); break;
            case Services.HotkeyService.Action.Previous: Previous(); break;
        }
    }

    // ---------- 歌单 ----------
    private void RefreshPlaylists()
    {
        // Selection is kept by id across the reload; if that playlist is gone it falls back to the
        // first one, or null when there are none.
        var sel = SelectedPlaylist?.Id;
        Playlists.Clear();
        foreach (var p in _store.Playlists()) Playlists.Add(p);
        SelectedPlaylist = Playlists.FirstOrDefault(p => p.Id == sel) ?? Playlists.FirstOrDefault();
    }

    partial void OnSelectedPlaylistChanged(Playlist? value)
    {
        PlaylistSongs.Clear();
        // Null selection leaves the song list empty.
        if (value is not null) foreach (var s in _store.PlaylistSongs(value.Id)) PlaylistSongs.Add(s);
    }

    [RelayCommand]
    private void CreatePlaylist()
    {
        // A blank name becomes a numbered default: with 2 playlists the new one gets number 3.
        var name = string.IsNullOrWhiteSpace(NewPlaylistName) ? $"新建歌单 {Playlists.Count + 1}" : NewPlaylistName.Trim();
        var id = _store.CreatePlaylist(name);
        NewPlaylistName = "";
        RefreshPlaylists();
        SelectedPlaylist = Playlists.FirstOrDefault(p => p.Id == id);
    }

    public void RenamePlaylist(Playlist p, string name)
    {
        // Blank names are ignored, and other names are trimmed.
        if (string.IsNullOrWhiteSpace(name)) return;
        _store.RenamePlaylist(p.Id, name.Trim());
        RefreshPlaylists();
    }

    public void DeletePlaylist(Playlist p)
    {
        _store.DeletePlaylist(p.Id);
        // Clearing the selection first makes the refresh select the first remaining playlist.
        SelectedPlaylist = null;
        RefreshPlaylists();
    }

    public void AddCurrentToPlaylist(Playlist p)
    {
        if (CurrentSong is null) return;
        _store.AddToPlaylist(p.Id, CurrentSong);
        RefreshPlaylists();
        // Called directly because assigning SelectedPlaylist raises the handler only when the new
        // value compares unequal, so the song list might otherwise not reload.
        OnSelectedPlaylistChanged(SelectedPlaylist);
    }

    public void RemoveFromSelectedPlaylist(Song s)
    {
        if (SelectedPlaylist is null) return;
        _store.RemoveFromPlaylist(SelectedPlaylist.Id, s.Id);
        RefreshPlaylists();
        OnSelectedPlaylistChanged(SelectedPlaylist);
    }

    // ---------- 换设备续播 ----------
    private string? _lastResumeKey;

    /// <summary>
    /// Built from the persisted state, not the live fields. It returns null with no current song,
    /// caps the queue at 500 ids and gives the position in milliseconds.
    /// </summary>
    ResumeState? LocalResume()
    {
        if (_state.CurrentId is not { } id) return null;
        return new(id, (long)(_state.PositionSeconds * 1000),
            _state.QueueIds.Take(500).ToList(), Account.DeviceId, _resumeUpdated, false);
    }

    void ApplyRemoteResume(ResumeState r)
    {
        // Ignored when deleted, while this device is playing, or when not strictly newer; an equal
        // UpdatedAt is also ignored.
        if (r.Deleted || IsPlaying || r.UpdatedAt <= _resumeUpdated) return; // 本机正在播放：当前设备优先
        _resumeUpdated = r.UpdatedAt;
        // An empty or missing remote queue falls back to a queue holding just the track.
        _state.QueueIds = r.Queue?.Count > 0 ? r.Queue : [r.TrackId];
        _state.CurrentId = r.TrackId;
        _state.PositionSeconds = r.PositionMs / 1000.0;
        // With no catalog yet only the saved state changes; RestoreSession resolves it later,
        // unless auto-play takes over.
        if (_all.Count == 0) return;
        var (items, idx) = _state.Resolve(_all);
        if (items.Count == 0 || idx < 0) return;
        _queue.SetQueue(items, idx);
        // Like a session restore, the song is loaded paused at the remote position.
        StartCurrent(autoPlay: false, start: _state.PositionSeconds);
    }

    public void EnsureDemoPlaylist()
    {
        if (_all.Count == 0) return;
        // Reuses an existing playlist with this name, or creates one, then adds the first four
        // songs and marks the second song as a favourite.
        var probe = _store.Playlists().FirstOrDefault(p => p.Name == "示例歌单");
        var id = probe?.Id ?? _store.CreatePlaylist("示例歌单");
        foreach (var s in _all.Take(4)) _store.AddToPlaylist(id, s);
        if (!_store.IsFavorite(_all[1].Id)) _store.SetFavorite(_all[1], true);
        RefreshMine();
    }
}
