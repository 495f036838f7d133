/*
 * Builds the client's whole window content in code, with no markup. Build stacks six layers in one
 * Grid cell: loading, Telegram login, code entry, link login, home and a toast. Show binds the
 * IsVisible of each layer, tab and overlay to Screen, Tab or Overlay on the inherited DataContext,
 * so the view model switches screens by changing those properties; no controls are added or
 * removed at run time. Every control is created here once, and text, lists and commands come from
 * bindings whose paths nameof ties to AppViewModel and the model types. List rows reach the view
 * model's commands through the enclosing Window's DataContext, because their own DataContext is
 * the list item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using Avalonia.Layout;
using Avalonia.Media;
using EldaTor.Models;
using EldaTor.ViewModels;

namespace EldaTor.Views;

internal static class ServerUi
{
    /// <summary>
    /// Default text brush. Label falls back to it whenever no foreground is passed.
    /// </summary>
    private static readonly IBrush Fg = Brush.Parse("#F2FFF8");
    private static readonly IBrush Muted = Brush.Parse("#9CC9B3");
    private static readonly IBrush Accent = Brush.Parse("#7CFFC4");
    /// <summary>
    /// Used by Err for error lines and by the "danger" class buttons' captions only indirectly. The
    /// buttons get their look from the style class, not from this brush.
    /// </summary>
    private static readonly IBrush Danger = Brush.Parse("#FF6B6B");
    /// <summary>
    /// Doubles as the opaque background of every overlay, so an open overlay hides the tab beneath
    /// it. It is also the toast's text colour.
    /// </summary>
    private static readonly IBrush Bg = Brush.Parse("#03100A");
    /// <summary>
    /// Shared by CardBorder and the About card.
    /// </summary>
    private static readonly IBrush Card = Brush.Parse("#14FFFFFF");
    /// <summary>
    /// One shared converter instance serves every visibility binding made through Show, plus the
    /// tab bar and the empty-keys hint. The parameter passed with each binding tells one layer from
    /// another.
    /// </summary>
    private static readonly EnumEqConverter Eq = new();
    private static readonly InverseBoolConverter Not = new();
    private static readonly NotNullConverter Has = new();

    /// <summary>
    /// Grid children share one cell and are drawn in the order added. Toast comes last, so a
    /// visible toast sits above whichever screen is shown.
    /// </summary>
    public static Control Build() => new Grid
    {
        Children =
        {
            Loading(), Login(), Code(), Link(), Home(), Toast()
        }
    };

    private static Control Loading()
    {
        var root = Col(24, HorizontalAlignment.Center, VerticalAlignment.Center);
        root.Children.Add(Label("EldaTor", 32, true));
        root.Children.Add(Label("Загрузка…", 16, false, Muted));
        // Visible only while Screen, run through Eq against ScreenKind.Loading, comes out true.
        // The other screens use the same pattern with their own ScreenKind.
        return Show(root, nameof(AppViewModel.Screen), ScreenKind.Loading);
    }

    private static Control Login()
    {
        // The buttons and the error line form a block pinned to the bottom. The block is added to
        // the DockPanel first so that meta, added last, fills the remaining space.
        var footer = Col(12);
        footer.Children.Add(Btn("accent", "Войти через Telegram", nameof(AppViewModel.StartLoginCommand)));
        footer.Children.Add(Btn("glass", "Войти по ссылке подписки", nameof(AppViewModel.OpenLinkLoginCommand)));
        // Error is bound here and again on the Code and Link screens, so one message shows on
        // whichever of these screens is visible.
        footer.Children.Add(Err(nameof(AppViewModel.Error)));
        DockPanel.SetDock(footer, Dock.Bottom);
        var meta = Col(10, vertical: VerticalAlignment.Center);
        meta.Children.Add(Label("EldaTor", 34, true, null, TextAlignment.Center));
        meta.Children.Add(Label(
            "Быстрый и тихий доступ к сети.\nВойдите через Telegram — без паролей.",
            15, false, Muted, TextAlignment.Center));
        // DockPanel fills its last child by default. That is why the order of the two Add calls
        // decides which part is docked and which part stretches.
        var panel = new DockPanel { Margin = new(28, 24) };
        panel.Children.Add(footer);
        panel.Children.Add(meta);
        return Show(panel, nameof(AppViewModel.Screen), ScreenKind.Login);
    }

    private static Control Code()
    {
        // CancelLoginCommand also serves the back button on the link screen. Which screen follows
        // is left to the view model.
        var back = Btn("glass", "Назад", nameof(AppViewModel.CancelLoginCommand));
        back.Width = 120;
        back.HorizontalAlignment = HorizontalAlignment.Left;
        // Docked to the top and given a fixed width with left alignment, so the button stays small
        // instead of spanning the panel.
        DockPanel.SetDock(back, Dock.Top);

        var body = Col(14, vertical: VerticalAlignment.Center);
        body.Children.Add(Label("Код из Telegram", 26, true, null, TextAlignment.Center));
        body.Children.Add(Label("Откройте бота и введите 12-значный код.", 14, false, Muted, TextAlignment.Center));
        // MaxLength stops typing at 12 characters, which matches the prompt above. Which
        // characters count as valid is not checked here.
        var code = new TextBox { Watermark = "000000000000", FontSize = 22, MaxLength = 12, HorizontalContentAlignment = HorizontalAlignment.Center };
        // TextBox.Text binds two-way by default in Avalonia, so every keystroke is written back to
        // Code without an explicit Mode.
        code.Bind(TextBox.TextProperty, new Binding(nameof(AppViewModel.Code)));
        body.Children.Add(code);
        // The {0} in the format receives SecondsLeft. For example, 45 shows as the countdown text
        // with 45 in place.
        body.Children.Add(BindText(nameof(AppViewModel.SecondsLeft), "Осталось {0} с", Muted, 14, false, TextAlignment.Center));
        body.Children.Add(Btn("accent", "Подтвердить", nameof(AppViewModel.SubmitCodeCommand)));
        body.Children.Add(Btn("glass", "Открыть бота снова", nameof(AppViewModel.ReopenBotCommand)));
        body.Children.Add(Err(nameof(AppViewModel.Error)));

        var panel = new DockPanel { Margin = new(28, 24) };
        panel.Children.Add(back);
        panel.Children.Add(body);
        return Show(panel, nameof(AppViewModel.Screen), ScreenKind.Code);
    }

    private static Control Link()
    {
        var back = Btn("glass", "Назад", nameof(AppViewModel.CancelLoginCommand));
        back.Width = 120;
        back.HorizontalAlignment = HorizontalAlignment.Left;
        DockPanel.SetDock(back, Dock.Top);

        var body = Col(14, vertical: VerticalAlignment.Center);
        body.Children.Add(Label("Вход по ссылке", 26, true, null, TextAlignment.Center));
        body.Children.Add(Label("Вставьте ссылку подписки или alias.", 14, false, Muted, TextAlignment.Center));
        // The field accepts free text. Whether the input is a full link or an alias is for
        // LoginWithLinkCommand to sort out.
        var input = new TextBox { Watermark = "https://… или alias" };
        input.Bind(TextBox.TextProperty, new Binding(nameof(AppViewModel.LinkInput)));
        body.Children.Add(input);
        body.Children.Add(Btn("accent", "Войти", nameof(AppViewModel.LoginWithLinkCommand)));
        body.Children.Add(Err(nameof(AppViewModel.Error)));

        var panel = new DockPanel { Margin = new(28, 24) };
        panel.Children.Add(back);
        panel.Children.Add(body);
        return Show(panel, nameof(AppViewModel.Screen), ScreenKind.Link);
    }

    private static Control Home()
    {
        // Four star-sized columns split the bar's width evenly, one per tab. The keys button stays
        // in column 0 because Grid.Column defaults to zero.
        var tabs = new Grid();
        for (var i = 0; i < 4; i++)
        {
            tabs.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        var keys = Btn("tab", "Ключи", nameof(AppViewModel.SetTabCommand), TabKind.Keys);
        var connect = Btn("tab", "Подключение", nameof(AppViewModel.SetTabCommand), TabKind.Connect);
        var profile = Btn("tab", "Профиль", nameof(AppViewModel.SetTabCommand), TabKind.Profile);
        var about = Btn("tab", "О программе", nameof(AppViewModel.SetTabCommand), TabKind.About);
        // This binding replaces the fixed caption passed to Btn, so the fourth tab shows whatever
        // UpdateTabLabel holds.
        about.Bind(ContentControl.ContentProperty, new Binding(nameof(AppViewModel.UpdateTabLabel)));
        Grid.SetColumn(connect, 1);
        Grid.SetColumn(profile, 2);
        Grid.SetColumn(about, 3);
        tabs.Children.Add(keys);
        tabs.Children.Add(connect);
        tabs.Children.Add(profile);
        tabs.Children.Add(about);

        var bar = new Border
        {
            Margin = new(20, 0, 20, 16),
            CornerRadius = new(16),
            Background = Brush.Parse("#E60B2E1F"),
            BorderBrush = Brush.Parse("#26FFFFFF"),
            BorderThickness = new(1),
            Padding = new(6),
            Child = tabs
        };
        // The tab bar shows only while Overlay, compared by Eq with OverlayKind.None, comes out
        // true, so it disappears whenever an overlay is open.
        bar.Bind(Visual.IsVisibleProperty, new Binding(nameof(AppViewModel.Overlay))
        {
            Converter = Eq,
            ConverterParameter = OverlayKind.None
        });
        // The bar is docked to the bottom and added before content, so content takes all the space
        // above it.
        DockPanel.SetDock(bar, Dock.Bottom);

        // The four tab pages and nine overlays share one cell. The overlays come after the tabs,
        // so an overlay draws over the active tab, and its opaque background hides the tab
        // completely.
        var content = new Grid
        {
            Children =
            {
                TabKeys(),
                TabConnect(),
                TabProfile(),
                TabAbout(),
                Overlay(OverlayKind.Notifications, "Уведомления", OverlayNotifications()),
                Overlay(OverlayKind.Topup, "Пополнение", OverlayTopup()),
                Overlay(OverlayKind.Admin, "Администратор", OverlayAdmin()),
                Overlay(OverlayKind.Plans, "Тарифы", OverlayPlans()),
                Overlay(OverlayKind.Servers, "Серверы", OverlayServers()),
                Overlay(OverlayKind.Key, "Ключ", OverlayKey()),
                Overlay(OverlayKind.Devices, "Устройства", OverlayDevices()),
                Overlay(OverlayKind.Stats, "Статистика", OverlayStats()),
                Overlay(OverlayKind.Referral, "Рефералы", OverlayReferral())
            }
        };

        var panel = new DockPanel();
        panel.Children.Add(bar);
        panel.Children.Add(content);
        return Show(panel, nameof(AppViewModel.Screen), ScreenKind.Home);
    }

    private static Control TabKeys()
    {
        var body = Col(12);
        body.Children.Add(Label("Ключи", 26, true));
        // Each key becomes a clickable row. The key argument is never read, because Items calls
        // the builder with default; values arrive through bindings against the row's DataContext.
        body.Children.Add(Items<KeyInfo>(nameof(AppViewModel.Keys), key =>
        {
            // fromWindow is needed because the row's DataContext is a KeyInfo, so OpenKeyCommand
            // has to be found on the Window's DataContext.
            var row = Btn("glass", "", nameof(AppViewModel.OpenKeyCommand), fromWindow: true);
            row.HorizontalContentAlignment = HorizontalAlignment.Left;
            row.Margin = new(0, 0, 0, 10);
            // A Binding with no path targets the DataContext itself, so the command receives the
            // KeyInfo behind this row.
            row.Bind(Button.CommandParameterProperty, new Binding());
            var stack = Col(4);
            stack.Children.Add(BindText(nameof(KeyInfo.Name), size: 16, bold: true));
            stack.Children.Add(BindText(nameof(KeyInfo.Status), fg: Accent, size: 12));
            row.Content = stack;
            return row;
        }));
        var empty = Label("Ключей пока нет — купите подписку во вкладке Профиль.", 14, false, Muted);
        // The hint shows only when the converter matches Keys.Count against 0. The parameter here
        // is an int rather than an enum value.
        empty.Bind(Visual.IsVisibleProperty, new Binding($"{nameof(AppViewModel.Keys)}.Count")
        {
            Converter = Eq,
            ConverterParameter = 0
        });
        body.Children.Add(empty);
        // Scroll adds side margins and scrolling. Show then makes the page visible only for
        // TabKind.Keys.
        return Show(Scroll(body), nameof(AppViewModel.Tab), TabKind.Keys);
    }

    private static Control TabConnect()
    {
        var body = Col(16);
        body.Children.Add(BindText(nameof(AppViewModel.CurrentKeyName), bold: true, size: 22));
        // The empty caption is immediately replaced by the PowerLabel binding, so the same button
        // can show different text as the connection state changes.
        var power = Btn("accent", "", nameof(AppViewModel.ConnectCommand));
        power.Height = 72;
        power.FontSize = 20;
        power.Bind(ContentControl.ContentProperty, new Binding(nameof(AppViewModel.PowerLabel)));
        body.Children.Add(power);
        body.Children.Add(BindText(nameof(AppViewModel.PowerSub), fg: Muted, align: TextAlignment.Center));
        // Each button passes its OverlayKind as a fixed CommandParameter. OpenOverlayCommand
        // learns from this value which overlay to open.
        body.Children.Add(Btn("glass", "Серверы и автовыбор", nameof(AppViewModel.OpenOverlayCommand), OverlayKind.Servers));
        body.Children.Add(Btn("glass", "Подробности ключа", nameof(AppViewModel.OpenOverlayCommand), OverlayKind.Key));
        return Show(Scroll(body), nameof(AppViewModel.Tab), TabKind.Connect);
    }

    private static Control TabProfile()
    {
        var body = Col(12);
        body.Children.Add(BindText(nameof(AppViewModel.DisplayName), bold: true, size: 22));
        // This nested path reads Profile.User.BalanceRub. If any step is null, BindText's empty
        // fallback leaves the line blank. With a value of 1500, N0 formats it with group
        // separators and no decimals.
        body.Children.Add(BindText(
            $"{nameof(AppViewModel.Profile)}.{nameof(Profile.User)}.{nameof(UserInfo.BalanceRub)}",
            "Баланс {0:N0} ₽", Muted));
        body.Children.Add(Btn("glass", "Баланс и пополнение", nameof(AppViewModel.OpenOverlayCommand), OverlayKind.Topup));
        body.Children.Add(Btn("glass", "Уведомления", nameof(AppViewModel.OpenOverlayCommand), OverlayKind.Notifications));
        body.Children.Add(Btn("accent", "Купить / продлить подписку", nameof(AppViewModel.OpenOverlayCommand), OverlayKind.Plans));
        body.Children.Add(Btn("glass", "Статистика подключений", nameof(AppViewModel.OpenOverlayCommand), OverlayKind.Stats));
        body.Children.Add(Btn("glass", "Реферальная программа", nameof(AppViewModel.OpenOverlayCommand), OverlayKind.Referral));
        var promo = new TextBox { Watermark = "Промокод" };
        promo.Bind(TextBox.TextProperty, new Binding(nameof(AppViewModel.Promo)));
        body.Children.Add(promo);
        body.Children.Add(Btn("glass", "Применить промокод", nameof(AppViewModel.ApplyPromoCommand)));
        body.Children.Add(BindText(nameof(AppViewModel.AccountMessage), fg: Accent));
        // The admin entry shows only when IsAdmin is true, since IsVisible is a bool bound
        // directly.
        var admin = Btn("glass", "Панель администратора", nameof(AppViewModel.OpenOverlayCommand), OverlayKind.Admin);
        admin.Bind(Visual.IsVisibleProperty, new Binding(nameof(AppViewModel.IsAdmin)));
        body.Children.Add(admin);
        body.Children.Add(Btn("glass", "Пробный период", nameof(AppViewModel.ActivateTrialCommand)));
        body.Children.Add(Btn("danger", "Выйти из аккаунта", nameof(AppViewModel.LogoutCommand)));
        var about = Btn("glass", "", nameof(AppViewModel.SetTabCommand), TabKind.About);
        // The caption comes from Version through StringFormat. For example, a version of 2.1
        // renders as the About label followed by " · 2.1".
        about.Bind(ContentControl.ContentProperty, new Binding(nameof(AppViewModel.Version))
        {
            StringFormat = "О программе · {0}"
        });
        body.Children.Add(about);
        return Show(Scroll(body), nameof(AppViewModel.Tab), TabKind.Profile);
    }

    private static Control TabAbout()
    {
        var body = Col(14);
        body.Children.Add(Label("О программе", 26, true));

        var card = Col(8);
        card.Children.Add(Label("EldaTor", 22, true));
        card.Children.Add(BindText(nameof(AppViewModel.Version), "Версия {0}", Accent, 16));
        card.Children.Add(Label(
            "VPN-клиент для Windows. Подпись — сертификат издателя EldaTor.",
            14, false, Muted));
        card.Children.Add(Label("Обновления ставятся здесь, без браузера.", 14, false, Muted));
        body.Children.Add(new Border
        {
            Background = Card,
            CornerRadius = new(16),
            Padding = new(18),
            Child = card
        });

        body.Children.Add(BindText(nameof(AppViewModel.UpdateStatus), size: 14));
        // The bar's range is fixed at 0 to 100, so UpdateProgress is read as a percentage.
        var progress = new ProgressBar { Minimum = 0, Maximum = 100 };
        progress.Bind(RangeBase.ValueProperty, new Binding(nameof(AppViewModel.UpdateProgress)));
        progress.Bind(Visual.IsVisibleProperty, new Binding(nameof(AppViewModel.UpdateBusy)));
        body.Children.Add(progress);

        var notes = BindText(nameof(AppViewModel.LatestNotes), fg: Muted, size: 14);
        // The notes line is bound twice: once for its text, and once so it hides entirely when
        // LatestNotes is null instead of leaving an empty gap.
        notes.Bind(Visual.IsVisibleProperty, new Binding(nameof(AppViewModel.LatestNotes))
        { Converter = Has });
        body.Children.Add(notes);

        var check = Btn("glass", "Проверить обновления", nameof(AppViewModel.RefreshUpdatesCommand));
        // Checking is disabled while an update is busy, because Not inverts UpdateBusy for
        // IsEnabled. This binding sits alongside the command binding and does not replace it.
        check.Bind(Button.IsEnabledProperty, new Binding(nameof(AppViewModel.UpdateBusy)) { Converter = Not });
        body.Children.Add(check);

        // The install button is visible only when UpdateAvailable is true and, like the check
        // button, is disabled while UpdateBusy is true.
        var install = Btn("accent", "Скачать и установить", nameof(AppViewModel.InstallUpdateCommand));
        install.Bind(Visual.IsVisibleProperty, new Binding(nameof(AppViewModel.UpdateAvailable)));
        install.Bind(Button.IsEnabledProperty, new Binding(nameof(AppViewModel.UpdateBusy)) { Converter = Not });
        body.Children.Add(install);

        return Show(Scroll(body), nameof(AppViewModel.Tab), TabKind.About);
    }

    private static Control OverlayNotifications()
    {
        var list = Col(8);
        list.Children.Add(Btn("glass", "Прочитать все", nameof(AppViewModel.MarkAllReadCommand)));
        list.Children.Add(Items<AppNotification>(
            nameof(AppViewModel.Notifications),
            _ =>
            {
                // Each card passes its AppNotification to OpenNotificationCommand.
                var button = Btn("glass", "", nameof(AppViewModel.OpenNotificationCommand), fromWindow: true);
                // The bottom margin spaces the cards apart, because the ItemsControl itself adds
                // no spacing between items.
                button.Margin = new(0, 0, 0, 8);
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Bind(Button.CommandParameterProperty, new Binding());
                var stack = Col(6);
                stack.Children.Add(BindText(nameof(AppNotification.Title), size: 14, bold: true));
                stack.Children.Add(BindText(nameof(AppNotification.Body), fg: Muted, size: 14));
                stack.Children.Add(BindText(nameof(AppNotification.CreatedAt), fg: Muted, size: 11));
                button.Content = stack;
                return button;
            }));
        return list;
    }

    private static Control OverlayTopup()
    {
        var stack = Col(12);
        // The path goes through Topups. Until Topups is loaded, the fallback leaves the balance
        // line empty.
        stack.Children.Add(BindText(
            $"{nameof(AppViewModel.Topups)}.{nameof(TopupsResult.BalanceRub)}",
            "Баланс {0:N0} ₽", Accent, 28, true));
        var amount = new TextBox { Watermark = "Сумма, ₽" };
        amount.Bind(TextBox.TextProperty, new Binding(nameof(AppViewModel.TopupAmount)));
        stack.Children.Add(amount);

        // The methods list reads Topups.Methods. While Topups is null, Items' empty-array fallback
        // keeps the list empty rather than failing.
        var methods = Items<PayMethod>(
            $"{nameof(AppViewModel.Topups)}.{nameof(TopupsResult.Methods)}",
            _ =>
            {
                var method = Btn("glass", "", nameof(AppViewModel.SelectTopupMethodCommand), fromWindow: true);
                method.Margin = new(0, 0, 0, 8);
                // The button's content comes from the item's Name. The command parameter is the
                // whole PayMethod, so the view model receives the chosen method rather than just
                // its name.
                method.Bind(ContentControl.ContentProperty, new Binding(nameof(PayMethod.Name)));
                method.Bind(Button.CommandParameterProperty, new Binding());
                return method;
            });
        stack.Children.Add(methods);
        stack.Children.Add(Btn("accent", "Пополнить", nameof(AppViewModel.CreateTopupCommand)));
        stack.Children.Add(BindText(nameof(AppViewModel.TopupMessage), fg: Accent));
        stack.Children.Add(Label("История", 16, true));
        stack.Children.Add(Items<TopupItem>(
            $"{nameof(AppViewModel.Topups)}.{nameof(TopupsResult.Items)}",
            _ =>
            {
                // Cancel appears only on items whose CanCancel is true. It is docked right inside
                // a DockPanel, and the amount and status stack fills the rest.
                var cancel = Btn("danger", "Отменить", nameof(AppViewModel.CancelTopupCommand), fromWindow: true);
                cancel.Width = 110;
                cancel.Bind(Visual.IsVisibleProperty, new Binding(nameof(TopupItem.CanCancel)));
                cancel.Bind(Button.CommandParameterProperty, new Binding());
                DockPanel.SetDock(cancel, Dock.Right);
                var info = Col(2);
                // AmountRub is formatted with N0 and a currency suffix. For example, 2500 shows as
                // 2,500 or 2 500 depending on the current culture's group separator.
                info.Children.Add(BindText(nameof(TopupItem.AmountRub), "{0:N0} ₽", null, 14, true));
                info.Children.Add(BindText(nameof(TopupItem.Status), fg: Muted, size: 12));
                var panel = new DockPanel();
                panel.Children.Add(cancel);
                panel.Children.Add(info);
                return CardBorder(panel);
            }));
        return stack;
    }

    private static Control OverlayAdmin()
    {
        var stack = Col(10);
        // The path is built by string concatenation rather than interpolation, but it resolves the
        // same way, to Admin.Installs.
        stack.Children.Add(BindText(nameof(AppViewModel.Admin)
            + "." + nameof(AdminOverview.Installs), "Установки: {0}"));
        stack.Children.Add(BindText(nameof(AppViewModel.Admin)
            + "." + nameof(AdminOverview.Active1d), "DAU: {0}"));
        var title = new TextBox { Watermark = "Заголовок" };
        title.Bind(TextBox.TextProperty, new Binding(nameof(AppViewModel.AdminTitle)));
        stack.Children.Add(title);
        var body = new TextBox { Watermark = "Текст", Height = 90, AcceptsReturn = true };
        body.Bind(TextBox.TextProperty, new Binding(nameof(AppViewModel.AdminBody)));
        stack.Children.Add(body);
        // The recipient is free text. Telling the three forms in the watermark apart is left to
        // SendAdminCommand.
        var recipient = new TextBox { Watermark = "Всем / Telegram ID / @username" };
        recipient.Bind(TextBox.TextProperty, new Binding(nameof(AppViewModel.AdminRecipient)));
        stack.Children.Add(recipient);
        stack.Children.Add(Btn("accent", "Отправить уведомление", nameof(AppViewModel.SendAdminCommand)));
        stack.Children.Add(Items<SentNotification>(
            nameof(AppViewModel.AdminSent),
            _ =>
            {
                var item = Col(4);
                item.Children.Add(BindText(nameof(SentNotification.Title), size: 14, bold: true));
                item.Children.Add(BindText(nameof(SentNotification.Body), fg: Muted, size: 14));
                // Each sent entry passes its SentNotification to DeleteSentCommand through the
                // Window's DataContext, for the same reason as the other row buttons.
                var delete = Btn("danger", "Удалить", nameof(AppViewModel.DeleteSentCommand), fromWindow: true);
                delete.Bind(Button.CommandParameterProperty, new Binding());
                item.Children.Add(delete);
                return CardBorder(item);
            }));
        return stack;
    }

    private static Control OverlayPlans()
    {
        var stack = Col(10);
        stack.Children.Add(Items<Plan>(
            $"{nameof(AppViewModel.Plans)}.{nameof(PlansResult.Plans)}",
            _ =>
            {
                // Picking a plan only sends it to SelectPlanCommand. Payment starts separately,
                // through the Pay button below the list.
                var button = Btn("glass", "", nameof(AppViewModel.SelectPlanCommand), fromWindow: true);
                button.Margin = new(0, 0, 0, 8);
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Bind(Button.CommandParameterProperty, new Binding());
                var info = Col(2);
                info.Children.Add(BindText(nameof(Plan.Name), size: 14, bold: true));
                // FinalPriceRub is shown with a plain {0}, so it carries no group separators,
                // unlike the balance lines.
                info.Children.Add(BindText(nameof(Plan.FinalPriceRub), "{0} ₽", Accent));
                button.Content = info;
                return button;
            }));
        stack.Children.Add(Label("Выберите тариф, затем нажмите «Оплатить».", 12, false, Muted));
        stack.Children.Add(Btn("accent", "Оплатить выбранный", nameof(AppViewModel.PayCommand)));
        return stack;
    }

    private static Control OverlayServers()
    {
        var stack = Col(8);
        // The fourth positional argument of Btn is the command parameter, so this button sends the
        // boolean true to SetAutoModeCommand; fromWindow stays false.
        stack.Children.Add(Btn("glass", "Автовыбор", nameof(AppViewModel.SetAutoModeCommand), true));
        // Server rows send the Server item itself to SelectManualServerCommand.
        stack.Children.Add(Items<Server>(
            $"{nameof(AppViewModel.Servers)}.{nameof(ServersResult.Servers)}",
            _ =>
            {
                var button = Btn("glass", "", nameof(AppViewModel.SelectManualServerCommand), fromWindow: true);
                button.Margin = new(0, 0, 0, 8);
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Bind(Button.CommandParameterProperty, new Binding());
                var info = Col(2);
                info.Children.Add(BindText(nameof(Server.Name), size: 14, bold: true));
                info.Children.Add(BindText(nameof(Server.Protocol), fg: Muted, size: 12));
                button.Content = info;
                return button;
            }));
        return stack;
    }

    private static Control OverlayKey()
    {
        var stack = Col(10);
        // Name and Status come from KeyDetail.Key. Until KeyDetail is set, both lines fall back to
        // empty text.
        stack.Children.Add(BindText(
            $"{nameof(AppViewModel.KeyDetail)}.{nameof(KeyDetail.Key)}.{nameof(KeyInfo.Name)}",
            size: 20, bold: true));
        stack.Children.Add(BindText(
            $"{nameof(AppViewModel.KeyDetail)}.{nameof(KeyDetail.Key)}.{nameof(KeyInfo.Status)}",
            fg: Accent));
        var alias = new TextBox { Watermark = "Alias ссылки" };
        alias.Bind(TextBox.TextProperty, new Binding(nameof(AppViewModel.AliasDraft)));
        stack.Children.Add(alias);
        stack.Children.Add(Btn("glass", "Сохранить alias", nameof(AppViewModel.SaveAliasCommand)));
        // The copy button's parameter is bound instead of fixed, so CopyCommand receives the
        // current SubUrl. If KeyDetail is null, the parameter has no value.
        var copy = Btn("glass", "Скопировать ссылку", nameof(AppViewModel.CopyCommand));
        copy.Bind(Button.CommandParameterProperty,
            new Binding($"{nameof(AppViewModel.KeyDetail)}.{nameof(KeyDetail.Key)}.{nameof(KeyInfo.SubUrl)}"));
        stack.Children.Add(copy);
        // The text is bound to FreezeDays. Turning it into a number is left to the view model.
        var days = new TextBox { Watermark = "Дней заморозки" };
        days.Bind(TextBox.TextProperty, new Binding(nameof(AppViewModel.FreezeDays)));
        stack.Children.Add(days);
        stack.Children.Add(Btn("glass", "Заморозить", nameof(AppViewModel.FreezeCommand)));
        stack.Children.Add(Btn("glass", "Разморозить", nameof(AppViewModel.UnfreezeCommand)));
        stack.Children.Add(Btn("glass", "Устройства", nameof(AppViewModel.OpenOverlayCommand), OverlayKind.Devices));
        stack.Children.Add(Btn("danger", "Отозвать ссылку", nameof(AppViewModel.RevokeLinkCommand)));
        return stack;
    }

    /// <summary>
    /// The list is returned as the body itself, and Overlay wraps it in a ScrollViewer like every
    /// other overlay body.
    /// </summary>
    private static Control OverlayDevices() => Items<Device>(
        nameof(AppViewModel.Devices),
        _ =>
        {
            var delete = Btn("danger", "Удалить", nameof(AppViewModel.DeleteDeviceCommand), fromWindow: true);
            delete.Width = 90;
            delete.Bind(Button.CommandParameterProperty, new Binding());
            DockPanel.SetDock(delete, Dock.Right);
            var info = Col(2);
            info.Children.Add(BindText(nameof(Device.UserAgent), size: 14));
            info.Children.Add(BindText(nameof(Device.Hwid), fg: Muted, size: 11));
            var panel = new DockPanel();
            panel.Children.Add(delete);
            panel.Children.Add(info);
            return CardBorder(panel);
        });

    private static Control OverlayStats()
    {
        var stack = Col(8);
        stack.Children.Add(BindText(
            $"{nameof(AppViewModel.Stats)}.{nameof(MyStats.Totals)}.{nameof(StatsTotals.Connects)}",
            "Подключений: {0}", null, 18));
        stack.Children.Add(BindText(
            $"{nameof(AppViewModel.Stats)}.{nameof(MyStats.Totals)}.{nameof(StatsTotals.Seconds)}",
            "Секунд в VPN: {0}"));
        stack.Children.Add(Items<ServerStat>(
            $"{nameof(AppViewModel.Stats)}.{nameof(MyStats.Servers)}",
            _ =>
            {
                // Only the left text has a vertical margin, and that margin sets the height of
                // each row in the horizontal pair.
                var left = new TextBlock { Margin = new(0, 4) };
                left.Bind(TextBlock.TextProperty, new Binding(nameof(ServerStat.Name)));
                var right = new TextBlock { Foreground = Muted };
                // The connection count follows the name on the same line. For example, 7 is shown
                // as " · 7".
                right.Bind(TextBlock.TextProperty, new Binding(nameof(ServerStat.Connects)) { StringFormat = " · {0}" });
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(left);
                row.Children.Add(right);
                return row;
            }));
        return stack;
    }

    private static Control OverlayReferral()
    {
        var stack = Col(10);
        stack.Children.Add(BindText($"{nameof(AppViewModel.Referral)}.{nameof(Referral.Link)}", fg: Accent));
        var copy = Btn("glass", "Копировать ссылку", nameof(AppViewModel.CopyCommand));
        // CopyCommand receives the current Referral.Link, the same string shown in the line above.
        copy.Bind(Button.CommandParameterProperty, new Binding($"{nameof(AppViewModel.Referral)}"
            + $".{nameof(Referral.Link)}"));
        stack.Children.Add(copy);
        stack.Children.Add(BindText($"{nameof(AppViewModel.Referral)}.{nameof(Referral.Invited)}",
            "Приглашено: {0}"));
        stack.Children.Add(BindText($"{nameof(AppViewModel.Referral)}.{nameof(Referral.EarnedRub)}",
            "Заработано: {0:N0} ₽"));
        return stack;
    }

    private static Control Toast()
    {
        // The toast text uses the dark background brush, so it reads against the toast's light
        // fill.
        var text = BindText(nameof(AppViewModel.Toast), fg: Bg, bold: true);
        var border = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 0, 90),
            Padding = new(16, 10),
            CornerRadius = new(16),
            Background = Brush.Parse("#E614B866"),
            Child = text
        };
        // The toast shows only while Toast is not null. When and how it is cleared is up to the
        // view model.
        border.Bind(Visual.IsVisibleProperty, new Binding(nameof(AppViewModel.Toast))
        { Converter = Has });
        return border;
    }

    /// <summary>
    /// Wraps an overlay body with a back button and a title, and puts the body in a ScrollViewer
    /// below them. The result is visible only when Overlay matches kind, and its opaque Bg
    /// background hides the tab it covers.
    /// </summary>
    private static Border Overlay(OverlayKind kind, string title, Control body)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var back = Btn("glass", "Назад", nameof(AppViewModel.CloseOverlayCommand));
        back.Width = 110;
        header.Children.Add(back);
        var heading = Label(title, 22, true);
        heading.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(heading);
        DockPanel.SetDock(header, Dock.Top);

        var panel = new DockPanel { Margin = new(20, 16) };
        panel.Children.Add(header);
        var content = new ScrollViewer { Content = body, Margin = new(0, 16, 0, 0) };
        panel.Children.Add(content);

        return Show(new Border { Background = Bg, Child = panel }, nameof(AppViewModel.Overlay), kind);
    }

    /// <summary>
    /// Used for the four tab pages only. The overlays get their own ScrollViewer inside Overlay.
    /// </summary>
    private static ScrollViewer Scroll(Control child) => new()
    {
        Margin = new(20, 16, 20, 0),
        Content = child
    };

    /// <summary>
    /// Both alignments default to Stretch, so a column fills its parent unless a caller centres it,
    /// as the loading and login screens do.
    /// </summary>
    private static StackPanel Col(
        double spacing,
        HorizontalAlignment horizontal = HorizontalAlignment.Stretch,
        VerticalAlignment vertical = VerticalAlignment.Stretch)
        => new() { Spacing = spacing, HorizontalAlignment = horizontal, VerticalAlignment = vertical };

    /// <summary>
    /// Binds control.IsVisible to path through the shared Eq converter with param as the parameter,
    /// then returns the same control so calls can be chained. Every screen, tab and overlay gets
    /// its visibility this way.
    /// </summary>
    private static T Show<T>(T control, string path, object? param) where T : Visual
    {
        control.Bind(Visual.IsVisibleProperty, new Binding(path)
        {
            Converter = Eq,
            ConverterParameter = param
        });
        return control;
    }

    /// <summary>
    /// Builds a wrapping TextBlock. With TextAlignment.Center it also centres the block itself
    /// horizontally; with other alignments the block stretches to full width.
    /// </summary>
    private static TextBlock Label(
        string text,
        double size,
        bool bold,
        IBrush? fg = null,
        TextAlignment align = TextAlignment.Left)
        => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            Foreground = fg ?? Fg,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = align,
            HorizontalAlignment = align == TextAlignment.Center ? HorizontalAlignment.Center : HorizontalAlignment.Stretch
        };

    /// <summary>
    /// Creates a Label with empty text and binds its Text to path. FallbackValue keeps the text
    /// empty rather than unset when the path cannot be resolved, for example when an intermediate
    /// object such as Profile or Stats is still null.
    /// </summary>
    private static TextBlock BindText(
        string path,
        string? format = null,
        IBrush? fg = null,
        double size = 14,
        bool bold = false,
        TextAlignment align = TextAlignment.Left)
    {
        var text = Label("", size, bold, fg, align);
        text.Bind(TextBlock.TextProperty, new Binding(path)
        {
            StringFormat = format,
            FallbackValue = ""
        });
        return text;
    }

    /// <summary>
    /// Error lines use the danger brush and are centred. If the bound message is null, the line
    /// stays empty.
    /// </summary>
    private static TextBlock Err(string path)
    {
        var text = BindText(path, fg: Danger);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        return text;
    }

    /// <summary>
    /// Creates a button with style class cls and binds its command either against its own
    /// DataContext or, when fromWindow is true, through WinCmd. A non-null param is set as a fixed
    /// CommandParameter. Row builders instead bind the parameter afterwards with an empty-path
    /// binding.
    /// </summary>
    private static Button Btn(string cls, string content, string command, object? param = null,
        bool fromWindow = false)
    {
        var button = new Button { Content = content };
        button.Classes.Add(cls);
        // The command is bound, not assigned, so it tracks the DataContext. fromWindow decides
        // whether the path is resolved on the button's own DataContext or on the Window's.
        button.Bind(Button.CommandProperty,
            fromWindow ? WinCmd(command) : new Binding(command));
        if (param is not null)
        {
            button.CommandParameter = param;
        }

        return button;
    }

    /// <summary>
    /// Looks up the nearest Window ancestor and reads the command from its DataContext. List rows
    /// need this because their own DataContext is the list item. It relies on the Window's
    /// DataContext holding the named command.
    /// </summary>
    private static Binding WinCmd(string command)
        => new("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        };

    /// <summary>
    /// Builds an ItemsControl whose template calls build with default instead of the item. The
    /// template's second argument enables control recycling. The built control picks up its data
    /// from the DataContext that ItemsControl assigns per item, so builders must bind rather than
    /// read their argument.
    /// </summary>
    private static ItemsControl Items<T>(string path, Func<T, Control> build)
    {
        var list = new ItemsControl { ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<T>((_, _) => build(default!), true) };
        // The empty-array fallback gives the list a valid empty source when path breaks on a null
        // parent, so nothing is rendered instead of the binding failing.
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(path) { FallbackValue = Array.Empty<object>() });
        return list;
    }

    /// <summary>
    /// A padded, rounded card with a bottom margin, so consecutive cards in an ItemsControl are
    /// spaced apart.
    /// </summary>
    private static Border CardBorder(Control child) => new()
    {
        Background = Card,
        CornerRadius = new(14),
        Padding = new(12),
        Margin = new(0, 0, 0, 8),
        Child = child
    };
}
