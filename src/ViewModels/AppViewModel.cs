/*
 * Holds the whole UI state of a desktop VPN client and drives it through login, profile loading,
 * server probing, connecting with failover, payments, notifications, admin messaging and
 * self-update. View commands call an API client, a VPN service and an update service, and each
 * result is written back into observable properties, often on the Avalonia UI thread through OnUi
 * or Dispatcher posts. A persistent store shares the session token, the chosen key, the server
 * mode and a cached profile between runs. Start-up runs Bootstrap, and a loaded profile leads to
 * server loading, probing and an automatic server pick. Each background loop (probe, code
 * countdown, top-up polling, update work) owns a CancellationTokenSource that a newer run or
 * Dispose cancels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EldaTor.Models;
using EldaTor.Services;

namespace EldaTor.ViewModels;

/// <summary>Корень состояния: экраны, оверлеи, команды и авто-выбор сервера.</summary>
public sealed partial class AppViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The version the API client reports; update checks compare the latest release against it.
    /// </summary>
    public string Version => ApiClient.Version;

    /// <summary>
    /// Persistent settings and session data; the API client and telemetry read from this same
    /// instance.
    /// </summary>
    private readonly AppStore _store = new();
    private readonly ApiClient _api;
    private readonly VpnService _vpn = new();
    /// <summary>
    /// Assigned in the constructor because it needs the API client and the store.
    /// </summary>
    private readonly Telemetry _telemetry;
    private readonly UpdateService _updates = new();

    /// <summary>
    /// Falls back to a placeholder label when there is no key at all.
    /// </summary>
    public string CurrentKeyName => CurrentKey?.Name ?? "Нет ключа";
    /// <summary>
    /// A blank or whitespace username also falls back to the generic label.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Profile?.User?.Username) ? Profile!.User!.Username! : "Аккаунт";

    public string AboutTitle => "EldaTor";
    /// <summary>
    /// The pattern also sends an empty version string to the dash.
    /// </summary>
    public string LatestVersionText => LatestRelease?.Version is { Length: > 0 } ver ? ver : "—";
    public string LatestNotes => !string.IsNullOrWhiteSpace(LatestRelease?.Notes) ? LatestRelease.Notes! : "";
    /// <summary>
    /// A size of zero or less yields an empty string, and CheckUpdates then drops the size part
    /// from its status text.
    /// </summary>
    public string LatestSizeText => LatestRelease is { Size: > 0 } rel ? Format.Bytes(rel.Size) : "";
    /// <summary>Маркер на вкладке (или «точка» в свёрнутом сайдбаре): есть новее нашей.</summary>
    public string UpdateTabLabel => UpdateAvailable ? "О программе •" : "О программе";
    [ObservableProperty] private ScreenKind screen;
    [ObservableProperty] private TabKind tab = TabKind.Connect;
    /// <summary>
    /// Only one overlay shows at a time; None means the current tab is visible.
    /// </summary>
    [ObservableProperty] private OverlayKind overlay = OverlayKind.None;
    /// <summary>
    /// Guards the login commands against starting twice while a request is in flight.
    /// </summary>
    [ObservableProperty] private bool busy;
    /// <summary>
    /// Most load methods write ApiException messages here for display.
    /// </summary>
    [ObservableProperty] private string? error;
    /// <summary>
    /// Cleared again by the timer that ShowToast starts.
    /// </summary>
    [ObservableProperty] private string toast = "";

    // вход
    [ObservableProperty] private LoginSession? session;
    [ObservableProperty] private string code = "";
    /// <summary>
    /// Decremented once a second by RunCountdown; when it runs out, the user is sent back to the
    /// login screen.
    /// </summary>
    [ObservableProperty] private int secondsLeft;
    private CancellationTokenSource? _countdownCts;

    // данные
    [ObservableProperty] private Profile? profile;
    /// <summary>
    /// Rebuilt in place by ApplyProfile so that bound lists see the clear and the adds.
    /// </summary>
    public ObservableCollection<KeyInfo> Keys { get; } = [];
    [ObservableProperty] private KeyDetail? keyDetail;
    [ObservableProperty] private ServersResult? servers;
    /// <summary>
    /// Replaced with a new instance on each probe result, never mutated, so the change notification
    /// fires and ServerItems is rebuilt.
    /// </summary>
    [ObservableProperty] private Dictionary<string, Probe> probes = [];
    /// <summary>
    /// Set by the last completed probe; while it is null, SelectedServer returns null in auto mode.
    /// </summary>
    [ObservableProperty] private string? autoPickId;
    [ObservableProperty] private bool probing;
    /// <summary>
    /// Written on the UI thread from posted service events or after failures; OnVpnChanged tracks
    /// session duration from it.
    /// </summary>
    [ObservableProperty] private VpnState vpn = new VpnState.Disconnected();
    [ObservableProperty] private PlansResult? plans;
    [ObservableProperty] private string? selectedPlanId;
    [ObservableProperty] private string? selectedMethodId;
    [ObservableProperty] private List<Device> devices = [];
    [ObservableProperty] private MyStats? stats;
    [ObservableProperty] private Referral? referral;
    [ObservableProperty] private List<AppNotification> notifications = [];
    [ObservableProperty] private TopupsResult? topups;
    /// <summary>
    /// Overwritten by the first preset each time LoadTopups succeeds.
    /// </summary>
    [ObservableProperty] private int topupAmount = 500;
    [ObservableProperty] private string? topupMethodId;
    [ObservableProperty] private string? topupMessage;
    [ObservableProperty] private AdminOverview? admin;
    [ObservableProperty] private List<SentNotification> adminSent = [];
    [ObservableProperty] private string adminTitle = "";
    [ObservableProperty] private string adminBody = "";
    [ObservableProperty] private string adminKind = "info";
    [ObservableProperty] private string adminRecipient = "";
    [ObservableProperty] private string? accountMessage;
    [ObservableProperty] private string promo = "";
    [ObservableProperty] private string linkInput = "";

    // действия с ключом
    [ObservableProperty] private string aliasDraft = "";
    /// <summary>
    /// A decimal for numeric input binding; Freeze truncates it to whole days.
    /// </summary>
    [ObservableProperty] private decimal freezeDays = 7;

    // обновления
    [ObservableProperty] private DesktopRelease? latestRelease;
    [ObservableProperty] private bool updateAvailable;
    [ObservableProperty] private bool updateBusy;
    [ObservableProperty] private double updateProgress;
    [ObservableProperty] private string updateStatus = "Проверим, есть ли более новая версия.";

    /// <summary>
    /// Servers whose tunnel check failed since the last user-started connect; passed to
    /// SmartSelect.Rank and cleared by ConnectSelected.
    /// </summary>
    private readonly HashSet<string> _failedIds = [];
    /// <summary>
    /// Each token source belongs to one kind of background work; starting a new run cancels the
    /// previous one.
    /// </summary>
    private CancellationTokenSource? _probeCts;
    private CancellationTokenSource? _topupCts;
    private CancellationTokenSource? _updateCts;
    /// <summary>
    /// The Connected state that opened the current VPN session; its start time gives the duration
    /// reported by FlushVpnSession.
    /// </summary>
    private VpnState.Connected? _vpnSession;
    /// <summary>
    /// Counts failed tunnel checks since the last user-started connect; VerifyConnection stops
    /// failing over once it reaches 4.
    /// </summary>
    private int _failover;

    public AppViewModel()
    {
        // The client gets a function rather than a value, so each call reads whatever token the
        // store holds at that moment, including one stored after login.
        _api = new ApiClient(() => _store.Token);
        _telemetry = new Telemetry(_api, _store);
        // Service events can arrive on any thread, so each one is posted to the UI thread before
        // bound properties are touched.
        _vpn.StateChanged += s => Dispatcher.UIThread.Post(() =>
        {
            Vpn = s;
            OnPropertyChanged(nameof(PowerLabel));
            OnPropertyChanged(nameof(PowerSub));
            // A fresh Connected state, including one reached by failover, is checked through the
            // tunnel. The Connected state that SetLatency raises already has a latency and is not
            // checked again. The check is started without awaiting so the state callback does not
            // block.
            if (s is VpnState.Connected { LatencyMs: null } now) _ = VerifyConnection(now);
        });
        _telemetry.NewSession();
        _telemetry.Track("app_open");
        _updates.CleanupStale();
        // Started without awaiting so construction returns at once; Bootstrap reports its own
        // failures through Error and the screen.
        _ = Bootstrap();
    }

    /// <summary>
    /// The last used key wins if it is still usable, then the first usable key, then the first key
    /// even if unusable. Example: keys A (expired) and B (active) with A last used give B; with
    /// only A, A is returned, and ConnectSelected then refuses it.
    /// </summary>
    public KeyInfo? CurrentKey => Keys.FirstOrDefault(k => k.Id == _store.LastKeyId && k.IsUsable)
        ?? Keys.FirstOrDefault(k => k.IsUsable)
        ?? Keys.FirstOrDefault();

    /// <summary>Сервер, который пойдёт в подключение: ручной выбор или авто.</summary>
    public Server? SelectedServer
    {
        get
        {
            var list = Servers?.Servers ?? [];
            // In manual mode, a stored id missing from the list falls back to the first online
            // server.
            if (_store.ServerMode == "manual")
            {
                return list.FirstOrDefault(s => s.Id == _store.ManualServerId)
                    ?? list.FirstOrDefault(s => s.Online);
            }
            // Auto mode has no fallback here; ConnectSelected makes its own pick when this is
            // null.
            return list.FirstOrDefault(s => s.Id == AutoPickId);
        }
    }

    /// <summary>
    /// Any mode value other than "manual", including an unset one, counts as automatic.
    /// </summary>
    public bool AutoMode => _store.ServerMode != "manual";

    /// <summary>
    /// Computed from Vpn; OnVpnChanged and the StateChanged handler raise its change.
    /// </summary>
    public string PowerLabel => Vpn switch
    {
        VpnState.Connected => "Отключить",
        VpnState.Connecting => "Подключение…",
        _ => "Подключить",
    };

    /// <summary>
    /// When idle, the subtitle gives the first reason connecting cannot go ahead, in order: no key,
    /// frozen, not usable, still probing without a pick, then the server name. Example: connected
    /// to "A" with LatencyMs 42 gives "A · 42 мс".
    /// </summary>
    public string PowerSub => Vpn switch
    {
        VpnState.Connected c => c.ServerName + (c.LatencyMs is { } rtt ? $" · {rtt} мс" : ""),
        VpnState.Connecting c => c.ServerName,
        VpnState.Failed f => f.Message,
        _ => CurrentKey is null ? "Нет ключа"
            : CurrentKey.Status == "frozen" ? "Подписка заморожена"
            : !CurrentKey.IsUsable ? "Подписка неактивна"
            : Probing && SelectedServer is null ? "Ищем лучший сервер…"
            : SelectedServer?.Name ?? "Выберите сервер",
    };

    /// <summary>
    /// Set by the window, so commands reach the clipboard without this class knowing any control.
    /// </summary>
    public Action<string>? CopyText { get; set; }

    /// <summary>Shows or hides the window's tray icon; set by the window the way CopyText is.</summary>
    public Action<bool>? ShowTray { get; set; }

    /// <summary>The window reports its state by name; a minimized window keeps a tray icon.</summary>
    public void SetWindowState(string state) => ShowTray?.Invoke(state == "Minimized");

    /// <summary>The first top-up that can still be cancelled, for the Welcome page's balance card.</summary>
    public TopupItem? PendingTopup => Topups?.Items.FirstOrDefault(t => t.CanCancel);

    /// <summary>The Welcome page's server list: number, name and the probe's round trip.</summary>
    public List<ServerListItem> ServerItems => (Servers?.Servers ?? []).Select((s, i) => new ServerListItem(i + 1, s.Name,
        !s.Online ? "выкл." : Probes.GetValueOrDefault(s.Id) is not { } p ? "…" : p.RttMs is { } rtt ? $"{rtt} мс" : "нет ответа",
        s)).ToList();

    // Settings page links, kept in the store
    public string? PurchaseURL { get => _store.PurchaseURL; set { _store.PurchaseURL = value; OnPropertyChanged(); } }
    /// <summary>
    /// Each setter writes through to the store and then raises its own change, so the value
    /// persists across runs.
    /// </summary>
    public string? PayURL { get => _store.PayURL; set { _store.PayURL = value; OnPropertyChanged(); } }
    public string? GitURL { get => _store.GitURL; set { _store.GitURL = value; OnPropertyChanged(); } }
    public string? DevmeURL { get => _store.DevmeURL; set { _store.DevmeURL = value; OnPropertyChanged(); } }
    public string? AdvBundlesURL { get => _store.AdvBundlesURL; set { _store.AdvBundlesURL = value; OnPropertyChanged(); } }
    public string? ProBoosterUrl { get => _store.ProBoosterUrl; set { _store.ProBoosterUrl = value; OnPropertyChanged(); } }
    public string? UID { get => _store.UID; set { _store.UID = value; OnPropertyChanged(); } }
    public string? Password { get => _store.Password; set { _store.Password = value; OnPropertyChanged(); } }

    /// <summary>
    /// ServerItems is computed from Servers and Probes, so a change to either raises it. Rows are
    /// numbered from 1 and show "выкл." for an offline server, "…" while it has no probe result,
    /// and "нет ответа" for a result with no round trip.
    /// </summary>
    partial void OnServersChanged(ServersResult? value) => OnPropertyChanged(nameof(ServerItems));

    partial void OnProbesChanged(Dictionary<string, Probe> value) => OnPropertyChanged(nameof(ServerItems));

    /// <summary>
    /// PendingTopup is computed from Topups, so it is raised here.
    /// </summary>
    partial void OnTopupsChanged(TopupsResult? value) => OnPropertyChanged(nameof(PendingTopup));

    /* ---------- жизненный цикл ---------- */

    /// <summary>Кэш профиля рисуется мгновенно, сеть догоняет; 401 → вход.</summary>
    private async Task Bootstrap()
    {
        // Without a token there is nothing to load, and the login screen shows immediately.
        if (string.IsNullOrEmpty(_store.Token))
        {
            Screen = ScreenKind.Login;
            return;
        }
        // The cached profile JSON puts Home on screen before the network answers; stay: true keeps
        // the current tab.
        if (!string.IsNullOrEmpty(_store.ProfileCache))
        {
            try
            {
                ApplyProfile(JsonSerializer.Deserialize<Profile>(_store.ProfileCache)!, stay: true);
                Screen = ScreenKind.Home;
            }
            catch
            {
                // An unreadable cache is dropped so later starts skip it; the network load below
                // still runs.
                _store.ProfileCache = null;
            }
        }
        await LoadProfile(initial: true);
        // фоновая проверка обновлений, только если зашли в приложение
        if (Screen == ScreenKind.Home) _ = CheckUpdates(silent: true);
    }

    private async Task LoadProfile(bool initial)
    {
        try
        {
            // The raw JSON comes back with the parsed profile so it can be cached unchanged for
            // the next start.
            var (profile, raw) = await _api.ProfileWithRaw();
            await OnUi(() =>
            {
                _store.ProfileCache = raw;
                // stay is true when Home was already showing, from the cache or an earlier load,
                // so a refresh after paying or freezing keeps the tab; the first arrival on Home
                // resets it to Connect.
                ApplyProfile(profile, stay: Screen == ScreenKind.Home);
                Screen = ScreenKind.Home;
            }, DispatcherPriority.Background);
            // Servers load here only if the Connect tab is open; SetTab loads them later
            // otherwise.
            if (Tab == TabKind.Connect) _ = LoadServers(autoProbe: true);
        }
        catch (ApiException e) when (e.Unauthorized)
        {
            await OnUi(() =>
            {
                // A 401 ends the session: the stored session is cleared and the user must log in
                // again.
                _store.ClearSession();
                Screen = ScreenKind.Login;
                Error = "Сессия истекла, войдите снова";
            });
        }
        catch (Exception e)
        {
            // Only ApiException messages are shown as they are; other failures get a generic text.
            var msg = e is ApiException a ? a.Message : "Не удалось загрузить профиль";
            await OnUi(() =>
            {
                // On the first load with no profile on screen, the user goes back to login; if a
                // cached profile is already showing, it stays and only the error appears.
                if (initial && Profile is null)
                {
                    Screen = ScreenKind.Login;
                    Error = msg;
                }
                else Error = msg;
            });
        }
    }

    private void ApplyProfile(Profile profile, bool stay)
    {
        Profile = profile;
        Keys.Clear();
        foreach (var k in profile.Keys ?? []) Keys.Add(k);
        // CurrentKey and the labels built from it are computed, so each one is raised by hand
        // after Keys is rebuilt.
        OnPropertyChanged(nameof(CurrentKey));
        OnPropertyChanged(nameof(CurrentKeyName));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(PowerSub));
        if (!stay) Tab = TabKind.Connect;
    }

    /// <summary>Любое действие — from UI to UI; синхронный обработчик оборачиваем сам.</summary>
    private static async Task OnUi(Action action, DispatcherPriority? priority = null)
    {
        try
        {
            // An exception from the action is logged twice, once inside the dispatcher and once at
            // the await, and then rethrown so the caller's own catch still sees it.
            await Dispatcher.UIThread.InvokeAsync(() => { try { action(); } catch (Exception e) { CrashLog.Write("onui", e); throw; } }, priority ?? DispatcherPriority.Normal).GetTask();
        }
        catch (Exception e)
        {
            CrashLog.Write("onui-await", e);
            throw;
        }
    }

    public void Dispose()
    {
        // The VPN session duration is queued before the telemetry flush so the flush includes it.
        FlushVpnSession();
        _telemetry.FlushNow();
        _vpn.Dispose();
        // The background loops are cancelled after the service is disposed, so none of them keeps
        // running.
        _probeCts?.Cancel();
        _countdownCts?.Cancel();
        _topupCts?.Cancel();
        _updateCts?.Cancel();
    }

    /* ---------- вход ---------- */

    [RelayCommand]
    private async Task StartLogin()
    {
        // A second click while a start is in flight does nothing.
        if (Busy) return;
        Busy = true;
        Error = null;
        try
        {
            Session = await _api.StartLogin();
            Code = "";
            // The countdown starts from the session's expiry, given in seconds.
            SecondsLeft = Session.ExpiresIn;
            Screen = ScreenKind.Code;
            // Opens the session's deep link with the default handler before the countdown starts.
            OpenUrl(Session.DeepLink);
            RunCountdown();
            _telemetry.Track("login_start", null, "telegram");
        }
        catch (ApiException e)
        {
            Error = e.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void OpenLinkLogin()
    {
        Screen = ScreenKind.Link;
        Error = null;
    }

    [RelayCommand]
    private void CancelLogin()
    {
        // Stops the countdown so that its expiry cannot switch the screen later.
        _countdownCts?.Cancel();
        Screen = ScreenKind.Login;
        Session = null;
        Code = "";
        Error = null;
    }

    [RelayCommand]
    private void ReopenBot()
    {
        if (Session is not null) OpenUrl(Session.DeepLink);
    }

    [RelayCommand]
    private async Task SubmitCode()
    {
        // Only a full-length code is sent, with the length taken from the session; Busy blocks a
        // second submit, such as the one OnCodeChanged starts, while one is running.
        if (Session is null || Code.Length != Session.CodeLength || Busy) return;
        Busy = true;
        Error = null;
        try
        {
            var result = await _api.VerifyCode(Session.SessionId, Code);
            // The token is stored before LoadProfile because the API client reads it from the
            // store for the profile request.
            _store.Token = result.Token;
            _telemetry.Track("login_success", null, "telegram");
            _countdownCts?.Cancel();
            await LoadProfile(initial: true);
        }
        catch (Exception e)
        {
            _telemetry.Track("login_failed", null, "telegram");
            Error = e is ApiException a ? a.Message : "Не удалось подтвердить код";
            // A non-retryable ApiException ends the session and goes back to login; a retryable
            // one leaves the code screen open for another try.
            if (e is ApiException x && !x.Retry)
            {
                _countdownCts?.Cancel();
                Screen = ScreenKind.Login;
                Session = null;
            }
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task LoginWithLink()
    {
        if (Busy) return;
        // Whitespace-only input is rejected before any request is made.
        if (string.IsNullOrWhiteSpace(LinkInput))
        {
            Error = "Вставьте ссылку подписки или alias";
            return;
        }
        Busy = true;
        Error = null;
        CrashLog.Write("login link start");
        try
        {
            var result = await _api.LoginWithSubscription(LinkInput.Trim());
            // A success with an empty token becomes a non-retryable ApiException, which the catch
            // below reports like any failed login.
            if (string.IsNullOrEmpty(result.Token))
                throw new ApiException("Пустой ответ входа", retry: false);
                CrashLog.Write("login link authed");
            _store.Token = result.Token;
            _telemetry.Track("login_success", null, "link");
            await LoadProfile(initial: true);
                CrashLog.Write("login link done screen=" + Screen);
        }
        catch (Exception e)
        {
            CrashLog.Write("login link failed", e);
            _telemetry.Track("login_failed", null, "link");
            var msg = e is ApiException a ? a.Message : "Не удалось войти по ссылке";
            // The error is set through the dispatcher, since the code after an await may not run
            // on the UI thread.
            await OnUi(() => Error = msg);
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void Logout()
    {
        // The tunnel is closed and the logout event flushed before the session data is cleared.
        _vpn.Disconnect();
        _telemetry.Track("logout");
        _telemetry.FlushNow();
        _store.ClearSession();
        Profile = null;
        Keys.Clear();
        Screen = ScreenKind.Login;
        Overlay = OverlayKind.None;
    }

    /* ---------- навигация ---------- */

    [RelayCommand]
    private void SetTab(TabKind value)
    {
        // Changing tab closes any overlay and starts, without awaiting, the loads for the data
        // that tab shows.
        Tab = value;
        Overlay = OverlayKind.None;
        if (value == TabKind.Connect) _ = LoadServers(autoProbe: true);
        if (value == TabKind.Profile)
        {
            _ = LoadReferral();
            _ = LoadStats();
        }
        // Opening About runs a visible update check that shows its status.
        if (value == TabKind.About) _ = CheckUpdates(silent: false);
        _telemetry.Track("screen_view", value.ToString().ToLowerInvariant());
    }

    [RelayCommand]
    private void OpenOverlay(OverlayKind kind)
    {
        // Each overlay starts its own load without awaiting; key-based loads are skipped when
        // there is no key.
        Overlay = kind;
        switch (kind)
        {
            case OverlayKind.Key:
                if (CurrentKey is not null) _ = LoadKey(CurrentKey.Id);
                break;
            case OverlayKind.Servers:
                if (CurrentKey is not null) _ = LoadServers(autoProbe: true);
                break;
            case OverlayKind.Plans:
                _ = LoadPlans();
                break;
            case OverlayKind.Devices:
                if (CurrentKey is not null) _ = LoadDevices(CurrentKey.Id);
                break;
            case OverlayKind.Stats:
                _ = LoadStats();
                break;
            case OverlayKind.Referral:
                _ = LoadReferral();
                break;
            case OverlayKind.Notifications:
                _ = LoadNotifications();
                break;
            case OverlayKind.Topup:
                _ = LoadTopups();
                break;
            case OverlayKind.Admin:
                _ = LoadAdmin();
                break;
        }
        _telemetry.Track("screen_view", kind.ToString().ToLowerInvariant());
    }

    [RelayCommand]
    private void CloseOverlay() => Overlay = OverlayKind.None;

    [RelayCommand]
    private void SelectKey(long id)
    {
        // Storing the id changes the computed CurrentKey, so it and its labels are raised and the
        // new key's servers are loaded and probed.
        _store.LastKeyId = id;
        OnPropertyChanged(nameof(CurrentKey));
        OnPropertyChanged(nameof(CurrentKeyName));
        OnPropertyChanged(nameof(PowerSub));
        _ = LoadServers(autoProbe: true);
    }

    [RelayCommand]
    private void OpenKey(KeyInfo key)
    {
        // Same selection as SelectKey, then the key overlay opens and loads the details instead of
        // the servers.
        _store.LastKeyId = key.Id;
        OnPropertyChanged(nameof(CurrentKey));
        OnPropertyChanged(nameof(CurrentKeyName));
        OnPropertyChanged(nameof(PowerSub));
        Overlay = OverlayKind.Key;
        _ = LoadKey(key.Id);
    }

    /* ---------- ключ ---------- */

    private async Task LoadKey(long id)
    {
        try
        {
            KeyDetail = await _api.KeyDetail(id);
            // The draft starts from the server's alias, with a null alias shown as empty.
            AliasDraft = KeyDetail.Key.Alias ?? "";
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private async Task Freeze()
    {
        if (KeyDetail is null) return;
        try
        {
            // The cast truncates toward zero, so 7.9 becomes 7 days.
            var days = (int)FreezeDays;
            KeyDetail = await _api.Freeze(KeyDetail.Key.Id, days);
            _telemetry.Track("freeze_start", value: days);
            ShowToast("Подписка заморожена");
            // The profile reload brings in the new key status, so CurrentKey and PowerSub reflect
            // it.
            await LoadProfile(initial: false);
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private async Task Unfreeze()
    {
        if (KeyDetail is null) return;
        try
        {
            KeyDetail = await _api.Unfreeze(KeyDetail.Key.Id);
            _telemetry.Track("freeze_end");
            ShowToast("Подписка разморожена");
            await LoadProfile(initial: false);
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private async Task SaveAlias()
    {
        if (KeyDetail is null) return;
        try
        {
            await _api.SetAlias(KeyDetail.Key.Id, AliasDraft.Trim());
            // After saving, the detail is fetched again instead of being patched locally.
            KeyDetail = await _api.KeyDetail(KeyDetail.Key.Id);
            _telemetry.Track("alias_set");
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private async Task RevokeLink()
    {
        if (KeyDetail is null) return;
        try
        {
            KeyDetail = await _api.Revoke(KeyDetail.Key.Id);
            _telemetry.Track("link_revoke");
        }
        catch (ApiException e) { Error = e.Message; }
    }

    /* ---------- серверы и выбор ---------- */

    private async Task LoadServers(bool autoProbe)
    {
        // Read once so that the request and its result stay tied to the same key even if the
        // selection changes mid-request.
        var key = CurrentKey;
        if (key is null) return;
        try
        {
            var result = await _api.Servers(key.Id);
            await OnUi(() =>
            {
                Servers = result;
                OnPropertyChanged(nameof(SelectedServer));
                OnPropertyChanged(nameof(PowerSub));
            });
            // Every caller here passes autoProbe: true; with false, a probe would still run in
            // auto mode.
            if (autoProbe || AutoMode) await RunProbe();
        }
        catch (Exception e)
        {
            // Only ApiException messages are shown as they are; anything else gets a generic text.
            await OnUi(() => { Error = e is ApiException a ? a.Message : "Не удалось загрузить серверы"; });
        }
    }

    private async Task RunProbe()
    {
        // A missing or empty list returns here and leaves Probing unchanged.
        var list = Servers?.Servers ?? [];
        if (list.Count == 0) return;
        // A newer probe cancels the source of the previous one, whose connects end at once, so
        // the earlier probe writes nothing and shows no error.
        _probeCts?.Cancel();
        _probeCts = new CancellationTokenSource();
        var ct = _probeCts.Token;
        await OnUi(() => Probing = true);
        try
        {
            var results = await ServerProbe.ProbeAll(list, p =>
                Dispatcher.UIThread.Post(() => Probes = new Dictionary<string, Probe>(Probes) { [p.ServerId] = p }), ct);
            var map = results.ToDictionary(x => x.ServerId);
            // The previous automatic pick is passed to SmartSelect, and the new pick is stored so
            // that the next probe and the next start see it.
            var pick = SmartSelect.Pick(list, map, _store.LastAutoServerId)?.Id;
            _store.LastAutoServerId = pick;
            await OnUi(() =>
            {
                AutoPickId = pick;
                // The final complete map replaces the dictionary built up one result at a time.
                Probes = map;
                OnPropertyChanged(nameof(SelectedServer));
                OnPropertyChanged(nameof(PowerSub));
            });
            foreach (var p in results)
            {
                var name = list.FirstOrDefault(s => s.Id == p.ServerId)?.Name;
                // A result with no round trip is reported as -1.
                if (name is not null) _telemetry.Track("probe", null, name, p.RttMs ?? -1);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            // Only a probe whose token is still live clears Probing; a cancelled probe leaves the
            // flag to the newer probe that replaced it.
            if (!ct.IsCancellationRequested) await OnUi(() => Probing = false);
        }
    }

    [RelayCommand]
    private void SetAutoMode(bool auto)
    {
        _store.ServerMode = auto ? "auto" : "manual";
        OnPropertyChanged(nameof(AutoMode));
        // Switching to auto runs a probe only if there is no pick yet; an existing pick is kept.
        if (auto && AutoPickId is null) _ = RunProbe();
        _telemetry.Track("server_mode", text: _store.ServerMode);
    }

    [RelayCommand]
    private void SelectManualServer(Server server)
    {
        // Choosing a server always switches to manual mode.
        _store.ManualServerId = server.Id;
        _store.ServerMode = "manual";
        OnPropertyChanged(nameof(AutoMode));
        OnPropertyChanged(nameof(SelectedServer));
        OnPropertyChanged(nameof(PowerSub));
    }

    /* ---------- подключение ---------- */

    [RelayCommand]
    private void Connect()
    {
        // One command toggles: an active tunnel is disconnected, otherwise the selected server is
        // connected.
        if (_vpn.IsActive) Disconnect();
        else ConnectSelected();
    }

    /// <summary>Back to automatic choice, then connect through its pick.</summary>
    [RelayCommand]
    private void ConnectFast()
    {
        // Auto mode is set first so SelectedServer follows AutoPickId; if there is no pick yet,
        // ConnectSelected falls back to SmartSelect.
        SetAutoMode(true);
        ConnectSelected();
    }

    [RelayCommand]
    private void Disconnect()
    {
        _telemetry.Track("disconnect");
        _vpn.Disconnect();
    }

    private void ConnectSelected()
    {
        var key = CurrentKey;
        if (key is null || !key.IsUsable)
        {
            ShowToast(key?.Status == "frozen" ? "Подписка заморожена — разморозьте её" : "Нет активной подписки");
            return;
        }
        // With nothing selected, for example in auto mode before the first probe ends, a server is
        // picked from whatever servers and probes are known.
        var server = SelectedServer ?? SmartSelect.Pick(Servers?.Servers ?? [], Probes, _store.LastAutoServerId);
        if (server is null)
        {
            ShowToast("Список серверов ещё не загружен");
            // With no servers known, they are loaded and probed, and the user has to press connect
            // again.
            _ = LoadServers(autoProbe: true);
            return;
        }
        // A user-started connect clears the failover history, so each server can be tried again.
        _failedIds.Clear();
        _failover = 0;
        // The event name records the mode, with the probe's round trip for the chosen server if
        // there is one.
        _telemetry.Track(AutoMode ? "connect_auto" : "connect_manual", null, server.Name, Probes.GetValueOrDefault(server.Id)?.RttMs);
        LaunchConnect(server);
    }

    private void LaunchConnect(Server server)
    {
        try
        {
            // Building the config can throw ConfigException, which is handled below.
            var config = XrayConfig.Build(server);
            _vpn.Connect(server.Id, server.Name, config);
        }
        catch (ConfigException ex)
        {
            // A config build error stops any engine still running and shows the failure both as a
            // state and as a toast. The state is posted so that it lands after the Disconnected
            // state that Disconnect posts.
            _vpn.Disconnect();
            Dispatcher.UIThread.Post(() => Vpn = new VpnState.Failed(ex.Message));
            ShowToast(ex.Message);
        }
    }

    /// <summary>Связь ≠ интернет: поднялся движок, но реальный запрос через VPN не прошёл — цепляем следующий сервер.</summary>
    private async Task VerifyConnection(VpnState.Connected state)
    {
        int? rtt = null;
        // Up to three measurements through the tunnel, each failed one followed by a 1.5 s wait,
        // so a dead tunnel is declared after about 4.5 s plus the time the three measurements
        // take.
        for (var i = 0; i < 3; i++)
        {
            rtt = await VpnService.MeasureDelay();
            if (rtt is not null) break;
            await Task.Delay(1500);
        }
        // A check whose connection was since ended or replaced does nothing more.
        if (Vpn != state) return;
        // Past this point, the current state still equals the checked one.
        if (rtt is not null)
        {
            // SetLatency raises a Connected state that carries a latency, which the constructor's
            // handler does not check again.
            _vpn.SetLatency(rtt.Value);
            _telemetry.Track("connect_ok", null, state.ServerName, rtt);
            return;
        }
        _telemetry.Track("connect_fail", null, state.ServerName);
        _failedIds.Add(state.ServerId);
        // Example: the first failed check makes the count 1, and the first server Rank returns is
        // tried; the fourth failed check makes it 4, so at most four servers are tried before
        // giving up.
        _failover++;
        // Rank receives the failed ids together with the probes and the last automatic pick; its
        // first entry is the next candidate.
        var next = SmartSelect.Rank(Servers?.Servers ?? [], Probes, _store.LastAutoServerId, _failedIds).FirstOrDefault();
        if (next is not null && _failover < 4)
        {
            ShowToast($"Нет интернета через {state.ServerName}, пробуем {next.Name}");
            LaunchConnect(next);
        }
        else
        {
            // With no candidate left, the tunnel is stopped and a Failed state is posted after the
            // Disconnected one.
            _vpn.Disconnect();
            Dispatcher.UIThread.Post(() => Vpn = new VpnState.Failed("Не удалось получить интернет через VPN"));
        }
    }

    /* ---------- продление ---------- */

    private async Task LoadPlans()
    {
        try
        {
            Plans = await _api.Plans();
            // ??= keeps a plan or method chosen earlier when the overlay opens again; only the
            // first load picks the defaults.
            SelectedPlanId ??= Plans.Plans.FirstOrDefault()?.Id;
            SelectedMethodId ??= Plans.Methods.FirstOrDefault()?.Id;
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private void SelectPlan(Plan plan)
    {
        SelectedPlanId = plan.Id;
        // Raised again by hand after the generated setter.
        OnPropertyChanged(nameof(SelectedPlanId));
    }

    [RelayCommand]
    private void SelectTopupMethod(PayMethod method) => TopupMethodId = method.Id;

    [RelayCommand]
    private async Task Pay()
    {
        if (SelectedPlanId is null || SelectedMethodId is null) return;
        try
        {
            var start = await _api.Pay(SelectedPlanId, SelectedMethodId);
            // There are three outcomes: paid from the balance (profile reloaded), a payment page
            // to open, or a server message with a default text.
            if (start.Paid)
            {
                ShowToast("Оплачено с баланса");
                await LoadProfile(initial: false);
            }
            else if (!string.IsNullOrEmpty(start.Url))
                OpenUrl(start.Url);
            else
                ShowToast(start.Message ?? "Счёт создан");
        }
        catch (ApiException e) { Error = e.Message; }
    }

    private async Task LoadDevices(long id)
    {
        try { Devices = await _api.Devices(id); }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private async Task DeleteDevice(Device device)
    {
        if (CurrentKey is null) return;
        try
        {
            // After a deletion, the device list is fetched again instead of being edited locally.
            await _api.DeleteDevice(CurrentKey.Id, device.Hwid);
            await LoadDevices(CurrentKey.Id);
        }
        catch (ApiException e) { Error = e.Message; }
    }

    private async Task LoadStats()
    {
        try { Stats = await _api.MyStats(); }
        catch (ApiException e) { Error = e.Message; }
    }

    private async Task LoadReferral()
    {
        try { Referral = await _api.Referral(); }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private async Task ApplyPromo()
    {
        if (string.IsNullOrWhiteSpace(Promo)) return;
        try
        {
            // Results and errors both go to AccountMessage, so they show on the account panel
            // instead of in the global Error.
            AccountMessage = await _api.Promo(Promo.Trim());
            Promo = "";
            await LoadProfile(initial: false);
        }
        catch (ApiException e) { AccountMessage = e.Message; }
    }

    [RelayCommand]
    private async Task ActivateTrial()
    {
        try
        {
            AccountMessage = await _api.Trial();
            await LoadProfile(initial: false);
        }
        catch (ApiException e) { AccountMessage = e.Message; }
    }

    /* ---------- уведомления ---------- */

    private async Task LoadNotifications()
    {
        try
        {
            var (unread, items) = await _api.Notifications();
            Notifications = items;
            // The unread count is written into the existing profile object, which raises no
            // change, so Profile is raised by hand.
            if (Profile is not null) Profile.User.UnreadNotifications = unread;
            OnPropertyChanged(nameof(Profile));
            // The stored id only grows. Example: stored 10 with items up to 8 keeps 10; items up
            // to 12 store 12.
            if (items.Count > 0)
                _store.LastNotifiedId = Math.Max(_store.LastNotifiedId, items.Max(i => i.Id));
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private async Task OpenNotification(AppNotification item)
    {
        // Already-read items do nothing.
        if (item.Read) return;
        // The item is marked read on screen first; a failed server call is ignored, so the card
        // stays read.
        item.Read = true;
        Notifications = Notifications.ToList(); // пересборка списка, чтобы карточка перерисовалась
        try { await _api.MarkRead([item.Id]); } catch { }
    }

    [RelayCommand]
    private async Task MarkAllRead()
    {
        // All loaded items are marked read locally, and MarkRead gets null here instead of a list
        // of ids.
        foreach (var i in Notifications) i.Read = true;
        Notifications = Notifications.ToList();
        try { await _api.MarkRead(null); } catch { }
        if (Profile is not null) Profile.User.UnreadNotifications = 0;
        OnPropertyChanged(nameof(Profile));
    }

    /* ---------- пополнение ---------- */

    private async Task LoadTopups()
    {
        try
        {
            Topups = await _api.Topups();
            // Each load resets the amount to the first preset, dropping any amount entered before;
            // with no presets it becomes 500.
            TopupAmount = Topups.Presets.Count > 0 ? Topups.Presets[0] : 500;
            // The payment method is kept across loads once chosen.
            TopupMethodId ??= Topups.Methods.FirstOrDefault()?.Id;
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private async Task CreateTopup()
    {
        if (TopupMethodId is null) return;
        try
        {
            var start = await _api.CreateTopup(TopupAmount, TopupMethodId);
            TopupMessage = start.Message;
            if (!string.IsNullOrEmpty(start.Url))
            {
                OpenUrl(start.Url);
                // Polling starts only when a payment page was opened and the server returned a
                // payment id; otherwise only the list refresh below runs.
                if (start.PaymentId is not null) PollTopup(start.PaymentId);
            }
            Topups = await _api.Topups();
        }
        catch (ApiException e) { TopupMessage = e.Message; }
    }

    private void PollTopup(string id)
    {
        // A new top-up replaces any earlier poll.
        _topupCts?.Cancel();
        _topupCts = new CancellationTokenSource();
        var ct = _topupCts.Token;
        _ = Task.Run(async () =>
        {
            // At most 150 checks 4 s apart, about 10 minutes; cancelling makes Task.Delay throw,
            // which ends the task.
            for (var i = 0; i < 150 && !ct.IsCancellationRequested; i++)
            {
                await Task.Delay(4000, ct);
                try
                {
                    // A failing check is ignored so that polling keeps going.
                    if (await _api.PaymentPaid(id))
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            TopupMessage = "Баланс пополнен";
                            ShowToast("Баланс пополнен");
                            _ = LoadProfile(initial: false);
                            _ = LoadTopups();
                        });
                        return;
                    }
                }
                catch { }
            }
        }, ct);
    }

    [RelayCommand]
    private async Task CancelTopup(TopupItem item)
    {
        try
        {
            // The server answers a cancel with the updated top-up list.
            Topups = await _api.CancelTopup(item.Id);
            TopupMessage = "Пополнение отменено";
        }
        catch (ApiException e) { TopupMessage = e.Message; }
    }

    /* ---------- админка ---------- */

    private async Task LoadAdmin()
    {
        try
        {
            var (overview, sent) = await _api.AdminOverview();
            Admin = overview;
            AdminSent = sent;
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private async Task SendAdmin()
    {
        // Title and body are both required; nothing is sent if either is blank.
        if (string.IsNullOrWhiteSpace(AdminTitle) || string.IsNullOrWhiteSpace(AdminBody)) return;
        try
        {
            // Title and body are trimmed; a blank recipient is sent as null.
            await _api.AdminNotify(AdminTitle.Trim(), AdminBody.Trim(), AdminKind,
                string.IsNullOrWhiteSpace(AdminRecipient) ? null : AdminRecipient);
            AdminTitle = "";
            AdminBody = "";
            AdminRecipient = "";
            AccountMessage = "Уведомление отправлено";
            await LoadAdmin();
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand]
    private async Task DeleteSent(SentNotification item)
    {
        try
        {
            await _api.AdminDeleteNotification(item.Id);
            // The item is removed locally once the server accepts the delete; errors show as a
            // toast.
            AdminSent = AdminSent.Where(s => s.Id != item.Id).ToList();
        }
        catch (ApiException e) { ShowToast(e.Message); }
    }

    /* ---------- буфер и внешние ссылки ---------- */

    [RelayCommand]
    private void Copy(string? text)
    {
        // Empty text is not copied and no toast shows.
        if (string.IsNullOrEmpty(text)) return;
        CopyText?.Invoke(text);
        ShowToast("Скопировано");
    }

    [RelayCommand]
    private void OpenHttp(string? url)
    {
        // Empty or null links are ignored.
        if (!string.IsNullOrEmpty(url)) OpenUrl(url);
    }

    // ---------- Обновления ----------

    [RelayCommand]
    private Task RefreshUpdates() => CheckUpdates(silent: false);

    /// <summary>Тихая проверка при входе и ручная — на вкладке «О программе».</summary>
    private async Task CheckUpdates(bool silent)
    {
        // A manual check returns while update work is running; any run that passes cancels the
        // previous token source before making its own.
        if (UpdateBusy && !silent) return;
        _updateCts?.Cancel();
        _updateCts = new CancellationTokenSource();
        var ct = _updateCts.Token;
        // Only a manual check sets the busy flag and the "checking" status.
        if (!silent) { UpdateBusy = true; UpdateStatus = "Проверяем обновления…"; }
        try
        {
            var latest = await _updates.FetchLatest(ct);
            LatestRelease = latest;
            // Compares the latest release with the version this build reports.
            UpdateAvailable = UpdateService.IsNewer(latest.Version, Version);
            _telemetry.Track("update_check", text: latest.Version, value: UpdateAvailable ? 1 : 0);
            if (UpdateAvailable)
            {
                var size = LatestSizeText;
                // An empty size text leaves out the size part of the status.
                UpdateStatus = string.IsNullOrEmpty(size) ? $"Доступна версия {latest.Version}" : $"Доступна версия {latest.Version} · {size}";
                // Only the silent check shows a toast; a manual check shows the status on the tab
                // itself.
                if (silent) ShowToast($"Доступна версия {latest.Version} — вкладка «О программе»");
            }
            else UpdateStatus = $"Установлена актуальная версия {Version}";
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // A silent check's errors change nothing on screen.
            if (!silent) UpdateStatus = e is UpdateException ? e.Message : "Не удалось проверить обновления";
        }
        finally { if (!silent) UpdateBusy = false; }
    }

    [RelayCommand]
    private async Task InstallUpdate()
    {
        // A second install does not start while one is running.
        if (UpdateBusy) return;
        _updateCts?.Cancel();
        _updateCts = new CancellationTokenSource();
        var ct = _updateCts.Token;
        UpdateBusy = true;
        UpdateProgress = 0;
        try
        {
            UpdateStatus = "Проверяем обновления…";
            // Reuses the release from the last check if there is one, otherwise fetches it.
            var latest = LatestRelease ?? await _updates.FetchLatest(ct);
            LatestRelease = latest;
            // The version is checked again, so pressing install with nothing newer only reports
            // the current version.
            if (!UpdateService.IsNewer(latest.Version, Version))
            {
                UpdateAvailable = false;
                UpdateStatus = $"Установлена актуальная версия {Version}";
                return;
            }
            UpdateAvailable = true;
            UpdateStatus = "Загружаем пакет…";
            var zip = await _updates.Download(latest, new Progress<double>(p =>
                Dispatcher.UIThread.Post(() => { UpdateProgress = p; UpdateStatus = $"Загружаем пакет… {p:0}%"; })), ct);
            UpdateStatus = "Готовим установку…";
            var folder = _updates.Extract(zip);
            // The VPN is stopped before the restart, and the telemetry is flushed because the
            // process exits right after.
            if (_vpn.IsActive) { UpdateStatus = "Отключаем VPN…"; _vpn.Disconnect(); }
            _telemetry.Track("update_install", text: latest.Version);
            _telemetry.FlushNow();
            UpdateStatus = "Перезапуск для установки…";
            _updates.LaunchSwapAndRestart(folder);
            // After the swap is launched, the app shuts down through the desktop lifetime, or ends
            // the process if there is none.
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime cd)
                cd.Shutdown();
            else Environment.Exit(0);
        }
        catch (OperationCanceledException) { UpdateStatus = "Обновление отменено"; }
        catch (Exception e)
        {
            // Update and API errors show their own message; anything else gets a generic text.
            UpdateStatus = e is UpdateException or ApiException ? e.Message : "Не удалось установить обновление";
        }
        finally { UpdateBusy = false; }
    }
    /* ---------- служебное ---------- */

    /// <summary>Назад: сначала оверлей, затем с экрана кода на экран входа. true — обработано.</summary>
    public bool Back()
    {
        // Back closes an overlay first and only then leaves the link or code screen.
        if (Overlay != OverlayKind.None)
        {
            Overlay = OverlayKind.None;
            return true;
        }
        if (Screen is ScreenKind.Link or ScreenKind.Code)
        {
            CancelLogin();
            return true;
        }
        // false tells the caller that Back was not handled here.
        return false;
    }

    private void RunCountdown()
    {
        // Each login start restarts the countdown.
        _countdownCts?.Cancel();
        _countdownCts = new CancellationTokenSource();
        var ct = _countdownCts.Token;
        _ = Task.Run(async () =>
        {
            // The loop reads SecondsLeft, which only the posted decrements change, and stops once
            // they reach zero or the token is cancelled.
            while (SecondsLeft > 0 && !ct.IsCancellationRequested)
            {
                await Task.Delay(1000, ct);
                Dispatcher.UIThread.Post(() => SecondsLeft--);
            }
            // A countdown that ran out without cancellation returns to login with an expiry
            // message.
            if (!ct.IsCancellationRequested)
                Dispatcher.UIThread.Post(() =>
                {
                    Screen = ScreenKind.Login;
                    Error = "Время ввода кода истекло";
                });
        }, ct);
    }

    private void ShowToast(string text)
    {
        Toast = text;
        _ = Task.Delay(2800).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
        {
            // Example: toast "A", then "B" a second later; A's timer fires at 2.8 s, sees "B" and
            // leaves it, and B's clears it at 3.8 s.
            if (Toast == text) Toast = "";
        }));
    }

    /// <summary>Закрытие сессии в состояние — репортим длительность; сам репорт — через очередь телеметрии.</summary>
    private void FlushVpnSession()
    {
        if (_vpnSession is null) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Whole seconds, clamped to the range 0 to int.MaxValue; e.g. a start 12 500 ms ago gives
        // 12. Sessions under 5 s are not reported.
        var seconds = (int)Math.Min(int.MaxValue, Math.Max(0, (now - _vpnSession.SinceMs) / 1000));
        if (seconds >= 5) _telemetry.Track("vpn_session", null, _vpnSession.ServerName, seconds);
        _vpnSession = null;
    }

    partial void OnVpnChanged(VpnState value)
    {
        // Only the first Connected state opens a session; later ones, like the latency update,
        // keep its start time. Any other state closes the session and reports it.
        if (value is VpnState.Connected c) _vpnSession ??= c;
        else FlushVpnSession();
        OnPropertyChanged(nameof(PowerLabel));
        OnPropertyChanged(nameof(PowerSub));
    }

    partial void OnLatestReleaseChanged(DesktopRelease? value)
    {
        OnPropertyChanged(nameof(LatestVersionText));
        OnPropertyChanged(nameof(LatestNotes));
        OnPropertyChanged(nameof(LatestSizeText));
    }

    partial void OnUpdateAvailableChanged(bool value)
    {
        OnPropertyChanged(nameof(UpdateTabLabel));
    }
    private static void OpenUrl(string url)
    {
        // Opens with the system's default handler; any failure is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    public bool IsAdmin => Profile?.User?.IsAdmin == true;

    partial void OnCodeChanged(string value)
    {
        // Typing the last character submits without a button press, under the same length and Busy
        // checks as SubmitCode.
        if (Session is not null && value.Length == Session.CodeLength && !Busy) _ = SubmitCode();
    }
}
