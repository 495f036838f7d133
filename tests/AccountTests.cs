/*
 * Drives each account feature through AppViewModel against the backend that Backend.Start brings
 * up for each test with a fresh data folder. Ui.Until pumps the headless UI thread between checks,
 * so both awaited commands and background loads get to apply their results. Expected numbers come
 * from the backend's seeded data: demo starts with balance 300, two keys of two devices each, and
 * two notifications with one unread. It also has two referred friends, of whom one has paid.
 */
using System.ComponentModel;
using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using EldaTor.Models;
using EldaTor.Services;
using EldaTor.ViewModels;
using Xunit;

namespace EldaTor.Tests;

/// <summary>Every account job through AppViewModel and ApiClient, against the stand-in backend.</summary>
public class AccountTests
{
    [AvaloniaFact]
    public async Task Telegram_sign_in_takes_the_bots_code()
    {
        await using var api = await Backend.Start();
        using var vm = new AppViewModel();
        // A fresh data folder holds no token, so the app is expected to open on the sign-in
        // screen.
        await Ui.Until(() => vm.Screen == ScreenKind.Login);

        await vm.StartLoginCommand.ExecuteAsync(null);
        Assert.Equal(ScreenKind.Code, vm.Screen);
        Assert.True(vm.SecondsLeft > 0);
        // BotCode reads the code the bot would send for this session; setting Code alone is
        // expected to submit it, with no separate command.
        vm.Code = await api.BotCode(vm.Session!.SessionId);

        await Ui.Until(() => vm.Screen == ScreenKind.Home && vm.Profile is not null);
        Assert.Equal("demo", vm.Profile!.User.Username);
    }

    [AvaloniaFact]
    public async Task A_wrong_code_keeps_the_code_screen_an_unknown_session_ends_it_and_an_expired_countdown_returns_to_the_start()
    {
        await using var api = await Backend.Start();
        using var vm = new AppViewModel();
        await Ui.Until(() => vm.Screen == ScreenKind.Login);

        await vm.StartLoginCommand.ExecuteAsync(null);
        var code = await api.BotCode(vm.Session!.SessionId);
        // Picks whichever of the two fixed twelve-digit codes differs from the real one, so the
        // entry is wrong for certain.
        vm.Code = code == "111111111111" ? "222222222222" : "111111111111";
        await Ui.Until(() => vm.Error is not null && !vm.Busy);
        Assert.Equal("Неверный код", vm.Error);
        Assert.Equal(ScreenKind.Code, vm.Screen);
        vm.Code = code;
        await Ui.Until(() => vm.Screen == ScreenKind.Home, what: "signed in by the bot's code");
        vm.LogoutCommand.Execute(null);

        await vm.StartLoginCommand.ExecuteAsync(null);
        code = await api.BotCode(vm.Session!.SessionId);
        // The session is used up elsewhere, so the stand-in no longer knows it.
        (await api.Http.PostAsync("shop/app/api/mobile/login/verify", JsonContent.Create(new { session_id = vm.Session.SessionId, code }))).EnsureSuccessStatusCode();
        // The verify call above already consumed this session, so submitting the same code now
        // must drop the session and return to the sign-in screen.
        vm.Code = code;
        await Ui.Until(() => vm.Screen == ScreenKind.Login);
        Assert.Null(vm.Session);
        // A countdown about to run out while no code session is open; after the link sign-in and
        // 2.5 s of pumped jobs the screen must still be Home, so a stale countdown does not sign
        // the user out.
        vm.SecondsLeft = 1;
        vm.LinkInput = "demo";
        await vm.LoginWithLinkCommand.ExecuteAsync(null);
        await Ui.Until(() => vm.Screen == ScreenKind.Home);
        await Task.Delay(2500);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ScreenKind.Home, vm.Screen);
        vm.LogoutCommand.Execute(null);

        await vm.StartLoginCommand.ExecuteAsync(null);
        // With a live code session, one second left should run out within the 5 s wait and return
        // to sign-in with the timeout message.
        vm.SecondsLeft = 1;
        await Ui.Until(() => vm.Screen == ScreenKind.Login, 5);
        Assert.Equal("Время ввода кода истекло", vm.Error);
    }

    [AvaloniaFact]
    public async Task Link_sign_in_needs_a_known_link_or_alias()
    {
        await using var api = await Backend.Start();
        using var vm = new AppViewModel();
        await Ui.Until(() => vm.Screen == ScreenKind.Login);
        vm.OpenLinkLoginCommand.Execute(null);

        // Empty input and an unknown alias each give their own error, and the link screen stays
        // open.
        await vm.LoginWithLinkCommand.ExecuteAsync(null);
        Assert.Equal("Вставьте ссылку подписки или alias", vm.Error);
        vm.LinkInput = "nobody";
        await vm.LoginWithLinkCommand.ExecuteAsync(null);
        Assert.Equal("Подписка не найдена", vm.Error);
        Assert.Equal(ScreenKind.Link, vm.Screen);

        // Surrounding spaces are expected to be trimmed before the alias is looked up.
        vm.LinkInput = " admin ";
        await vm.LoginWithLinkCommand.ExecuteAsync(null);
        await Ui.Until(() => vm.Screen == ScreenKind.Home && vm.IsAdmin);
    }

    [AvaloniaFact]
    public async Task The_cached_profile_shows_at_once_and_an_expired_token_returns_to_sign_in()
    {
        await using var api = await Backend.Start();
        (await Ui.SignedIn()).Dispose();

        // The sign-in above saved its session, so a new view model must show Home and the cached
        // name before any network answer arrives.
        using (var cached = new AppViewModel())
        {
            Assert.Equal(ScreenKind.Home, cached.Screen);
            Assert.Equal("demo", cached.DisplayName);
            // its own network load and probe write the state file too
            await Ui.Until(() => cached.AutoPickId is not null && !cached.Probing);
        }

        // The backend knows only the tokens it issued, so this one is rejected, and the app must
        // clear it and ask for sign-in again.
        new AppStore().Token = "expired";
        using var vm = new AppViewModel();
        await Ui.Until(() => vm.Screen == ScreenKind.Login);
        Assert.Equal("Сессия истекла, войдите снова", vm.Error);
        Assert.Null(new AppStore().Token);
    }

    [AvaloniaFact]
    public async Task Key_details_alias_freeze_revoke_copy_and_devices()
    {
        await using var api = await Backend.Start();
        using var vm = await Ui.SignedIn();
        // Both seeded demo keys carry two devices, which the device count at the end relies on.
        vm.OpenKeyCommand.Execute(vm.Keys[0]);
        await Ui.Until(() => vm.KeyDetail is not null);
        Assert.Equal(OverlayKind.Key, vm.Overlay);

        vm.AliasDraft = "my-key";
        await vm.SaveAliasCommand.ExecuteAsync(null);
        Assert.Equal("my-key", vm.KeyDetail!.Key.Alias);
        vm.FreezeDays = 5;
        // The detail shows the frozen status as soon as the command returns, but the power
        // button's subtitle updates later, hence the wait.
        await vm.FreezeCommand.ExecuteAsync(null);
        Assert.Equal("frozen", vm.KeyDetail.Key.Status);
        await Ui.Until(() => vm.PowerSub == "Подписка заморожена");
        await vm.UnfreezeCommand.ExecuteAsync(null);
        Assert.Equal("active", vm.KeyDetail.Key.Status);

        var oldLink = vm.KeyDetail.Key.SubUrl;
        await vm.RevokeLinkCommand.ExecuteAsync(null);
        Assert.NotEqual(oldLink, vm.KeyDetail.Key.SubUrl);
        string? copied = null;
        vm.CopyText = text => copied = text;
        vm.CopyCommand.Execute(vm.KeyDetail.Key.SubUrl);
        Assert.Equal(vm.KeyDetail.Key.SubUrl, copied);

        vm.OpenOverlayCommand.Execute(OverlayKind.Devices);
        await Ui.Until(() => vm.Devices.Count == 2);
        await vm.DeleteDeviceCommand.ExecuteAsync(vm.Devices[0]);
        Assert.Single(vm.Devices);
    }

    [AvaloniaFact]
    public async Task Choosing_another_key_refreshes_the_current_key_name()
    {
        await using var api = await Backend.Start();
        using var vm = await Ui.SignedIn();
        // The trial adds a third key to demo's two, and Keys[2] is expected to be that trial key.
        await vm.ActivateTrialCommand.ExecuteAsync(null);
        await Ui.Until(() => vm.Keys.Count == 3);
        var changed = new List<string?>();
        ((INotifyPropertyChanged)vm).PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        vm.SelectKeyCommand.Execute(vm.Keys[2].Id);

        Assert.Equal("Пробный", vm.CurrentKeyName);
        Assert.Contains(nameof(vm.CurrentKeyName), changed);
        Assert.Contains(nameof(vm.PowerSub), changed);
    }

    [AvaloniaFact]
    public async Task A_plan_is_paid_from_the_balance_when_it_suffices()
    {
        await using var api = await Backend.Start();
        using var vm = await Ui.SignedIn();
        vm.OpenOverlayCommand.Execute(OverlayKind.Plans);
        await Ui.Until(() => vm.Plans is not null);
        // The m1 plan costs 199 and the demo balance is 300, so balance should be preselected as
        // the method.
        vm.SelectPlanCommand.Execute(vm.Plans!.Plans.First(p => p.Id == "m1"));
        Assert.Equal("balance", vm.SelectedMethodId);

        await vm.PayCommand.ExecuteAsync(null);
        // Paying 199 from 300 leaves 101.
        await Ui.Until(() => vm.Profile!.User.BalanceRub == 101);
        Assert.Equal("Оплачено с баланса", vm.Toast);

        // 101 no longer covers 199, so a second pay must raise no error and, 300 ms later, still
        // leave the balance at 101.
        await vm.PayCommand.ExecuteAsync(null);
        Assert.Null(vm.Error);
        await Task.Delay(300);
        Assert.Equal(101, vm.Profile!.User.BalanceRub);
    }

    [AvaloniaFact]
    public async Task A_top_up_is_polled_until_paid_and_a_pending_one_can_be_cancelled()
    {
        await using var api = await Backend.Start();
        using var vm = await Ui.SignedIn();
        vm.OpenOverlayCommand.Execute(OverlayKind.Topup);
        await Ui.Until(() => vm.Topups is not null && vm.TopupMethodId is not null);
        vm.TopupAmount = 500;

        await vm.CreateTopupCommand.ExecuteAsync(null);
        Assert.NotNull(vm.PendingTopup);
        // MarkPaid is the backend's own call to settle a payment; the view model must then find it
        // paid by polling within 12 s and reload the balance to 300 + 500 = 800.
        await api.MarkPaid(vm.PendingTopup!.Id);
        await Ui.Until(() => vm.TopupMessage == "Баланс пополнен" && vm.Profile!.User.BalanceRub == 800, 12);

        await vm.CreateTopupCommand.ExecuteAsync(null);
        await vm.CancelTopupCommand.ExecuteAsync(vm.PendingTopup!);
        Assert.Equal("Пополнение отменено", vm.TopupMessage);
        Assert.Null(vm.PendingTopup);
    }

    [AvaloniaFact]
    public async Task Notifications_referral_promo_and_trial()
    {
        await using var api = await Backend.Start();
        using var vm = await Ui.SignedIn();
        // Each seeded user gets two notifications, the older one marked read, so one is unread.
        Assert.Equal(1, vm.Profile!.User.UnreadNotifications);
        vm.OpenOverlayCommand.Execute(OverlayKind.Notifications);
        await Ui.Until(() => vm.Notifications.Count == 2);
        await vm.MarkAllReadCommand.ExecuteAsync(null);
        Assert.Equal(0, vm.Profile.User.UnreadNotifications);
        Assert.All(vm.Notifications, n => Assert.True(n.Read));

        vm.OpenOverlayCommand.Execute(OverlayKind.Referral);
        await Ui.Until(() => vm.Referral is not null);
        // Users 2001 and 2002 name 1001 as referrer and only 2002 has paid, giving (2, 1).
        Assert.Equal((2, 1), (vm.Referral!.Invited, vm.Referral.PaidFriends));

        vm.Promo = "WELCOME100";
        await vm.ApplyPromoCommand.ExecuteAsync(null);
        await Ui.Until(() => vm.Profile!.User.BalanceRub == 400);
        vm.Promo = "WELCOME100";
        await vm.ApplyPromoCommand.ExecuteAsync(null);
        Assert.Equal("Промокод уже использован", vm.AccountMessage);

        await vm.ActivateTrialCommand.ExecuteAsync(null);
        await vm.ActivateTrialCommand.ExecuteAsync(null);
        Assert.Equal("Пробный период уже использован", vm.AccountMessage);
    }

    [AvaloniaFact]
    public async Task Admin_sees_the_events_sends_and_deletes_a_notification_then_logs_out()
    {
        await using var api = await Backend.Start();
        (await Ui.SignedIn()).Dispose();
        // Signing in as demo first and then clearing the session leaves no saved token, so
        // SignedIn reaches the sign-in screen again instead of the cached home.
        new AppStore().ClearSession();
        using var vm = await Ui.SignedIn("admin");

        vm.OpenOverlayCommand.Execute(OverlayKind.Admin);
        await Ui.Until(() => vm.Admin is not null);
        // Both sign-ins run from the one data folder set by Backend.Start, and the panel is
        // expected to count a single install.
        Assert.Equal(1, vm.Admin!.Installs);
        vm.AdminTitle = "Работы";
        vm.AdminBody = "Ночью";
        vm.AdminRecipient = "@demo";
        await vm.SendAdminCommand.ExecuteAsync(null);
        Assert.Equal("Уведомление отправлено", vm.AccountMessage);
        Assert.Equal("Работы", Assert.Single(vm.AdminSent).Title);
        await vm.DeleteSentCommand.ExecuteAsync(vm.AdminSent[0]);
        Assert.Empty(vm.AdminSent);

        vm.LogoutCommand.Execute(null);
        Assert.Equal(ScreenKind.Login, vm.Screen);
        Assert.Null(new AppStore().Token);
    }
}
