/*
 * The Messages, About, Share and Agent pages as the program builds them. A message handler gives
 * the API stand-in's answers (stubs/ApiStandIn: two notices, offers, a licence that always refuses,
 * the sign-up and the agent feed); dialogs, clipboard and launcher are recorded.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Avalonia.Views;
using PhotoCleaner.Desktop.Services;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Models;
using PhotoOrganizer.Core.Options;
using PhotoCleaner.Shared.Configuration;

namespace Selletix.Tests.App;

public sealed class PagesTests : IDisposable
{
    private static LocalizationManager Loc => LocalizationManager.Instance;
    private readonly Server _server = new();
    /// <summary>
    /// The constructor fills these through the out parameters of Fake.Of, and the tests read what
    /// each one recorded.
    /// </summary>
    private readonly Fake _dialogs, _clipboard, _launcher;
    private readonly ServiceProvider _sp;
    private readonly CoreHost _host = new();

    public PagesTests()
    {
        var services = new ServiceCollection();
        // The lines after this call adjust the app's own registrations. PostConfigure runs after
        // every Configure callback, so these URLs take effect. The later AddSingleton calls are
        // the ones resolved, because the last registration of a service wins.
        PhotoCleaner.Avalonia.App.ConfigureServices(services);
        // The embedded endpoints are read from the entry assembly, which here is the test host.
        services.PostConfigure<ApiEndpointsOptions>(o =>
        {
            // Server matches only the path. At("/api/offers"), for example, reaches the
            // "/api/offers" arm of its switch whatever host is in front.
            ResolvedUrl At(string path) => ResolvedUrl.FromResolved("http://stand-in.test" + path);
            (o.Messages, o.Offers, o.LicenseActivate, o.NotifySignup, o.PurchasePage) = (At("/api/messages"),
                At("/api/offers"), At("/api/license/activate"), At("/api/notify"), At("/products/buy.html"));
        });
        // The lambda hands back the same _server for each client, so a test's requests all land in
        // one pair of lists.
        services.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => _server));
        // Each fake replaces the app's service of that interface, and its recorder comes back
        // through the out parameter for later asserts.
        services.AddSingleton(Fake.Of<IDialogService>(out _dialogs));
        services.AddSingleton(Fake.Of<IClipboardService>(out _clipboard));
        services.AddSingleton(Fake.Of<IUriLauncher>(out _launcher));
        _sp = services.BuildServiceProvider();
        // The token is written without signing credentials and holds only a "sub" claim, valid
        // from now for seven days. It is saved before any page view model is resolved.
        var now = DateTime.UtcNow;
        _sp.GetRequiredService<IAuthenticationService>().SaveToken(new JwtSecurityTokenHandler().WriteToken(
            new JwtSecurityToken(claims: [new Claim("sub", "u-test")], notBefore: now, expires: now.AddDays(7))));
    }

    /// <summary>
    /// Casting to IAsyncRelayCommand lets the test await the command's task instead of returning at
    /// once. A command that is not async makes the cast throw.
    /// </summary>
    private static Task Run(System.Windows.Input.ICommand command, object? arg = null) =>
        ((IAsyncRelayCommand)command).ExecuteAsync(arg);

    [AvaloniaFact]
    public async Task Messages_group_the_notices_and_app_texts_then_filter_mark_and_clear()
    {
        // The locally raised update notice joins the two notices served for "/api/messages", which
        // is why the count awaited below is 3.
        _sp.GetRequiredService<ILocalMessagesService>().NotifyUpdateAvailable("9.9.0");
        var vm = _sp.GetRequiredService<MessagesViewModel>();
        vm.OnNavigatedTo();
        Ui.Until(() => vm.TotalCount == 3);
        // Notice n1 is stamped now and n2 three days back, which yields exactly the Today and
        // Earlier groups in that order.
        Assert.Equal([Loc.MsgGroupToday, Loc.MsgGroupEarlier], vm.Groups.Select(g => g.Label));
        var items = vm.Groups.SelectMany(g => g.Items).ToList();
        Assert.Contains(items, i => !i.IsOnline && i.Title == string.Format(Loc.MsgUpdateTitleFormat, "9.9.0"));
        Assert.Equal(2, items.Count(i => i.IsOnline));
        Assert.Contains(items, i => i.IsOnline && i.IsKindImport);

        // Once the online update is read, the unread filter is expected to show 2: the local
        // update and the import notice.
        items.First(i => i.IsKindUpdate && i.IsOnline).MarkReadCommand.Execute(null);
        vm.SelectFilterCommand.Execute("unread");
        Assert.Equal(2, vm.Groups.Sum(g => g.Count));
        vm.MarkAllReadCommand.Execute(null);
        Assert.Equal(0, vm.UnreadCount);

        // Clearing read messages under a kind chip removes that kind's only.
        vm.SelectFilterCommand.Execute("all");
        // Under the Import chip, ClearRead removes only the read import notice (3 to 2). With no
        // import message left, its chip disappears.
        vm.KindFilters.Single(k => k.Kind == MessageKind.Import).SelectCommand.Execute(null);
        await Run(vm.ClearReadCommand);
        Assert.Equal(2, vm.TotalCount);
        Assert.DoesNotContain(vm.KindFilters, k => k.Kind == MessageKind.Import);
        await Run(vm.ClearAllCommand);
        Assert.True(vm.IsEmpty);
    }

    [AvaloniaFact]
    public async Task About_catches_bad_keys_shows_the_refusal_buys_an_offer_and_says_it_cannot_update()
    {
        var vm = _sp.GetRequiredService<AboutViewModel>();
        foreach (var key in new[] { " ", "PIX-1234" })
        {
            vm.LicenseKeyInput = key;
            await Run(vm.ActivateLicenseCommand);
            Assert.Equal((Loc.LicErrInvalid, true), (vm.LicenseMessage, vm.IsLicenseError));
        }
        Assert.DoesNotContain(_server.Paths, p => p == "/api/license/activate");

        // The lowercase, space-separated input is sent uppercased and dash-joined. The handler's
        // 404 "license_not_found" then shows as LicErrNotFound.
        vm.LicenseKeyInput = "pix abcde fghjk lmnpq rstuv";
        await Run(vm.ActivateLicenseCommand);
        Assert.Equal((Loc.LicErrNotFound, true), (vm.LicenseMessage, vm.IsLicenseError));
        Assert.Contains("PIX-ABCDE-FGHJK-LMNPQ-RSTUV", _server.Bodies.Last());

        var window = new Window { Content = new AboutView { DataContext = vm } };
        window.Show();   // the page asks for the offers when it is shown
        Ui.Until(() => vm.HasOffers);
        window.Close();
        // The purchase URL reaches the fake launcher as its first argument. Its query carries the
        // offer id that "/api/offers" returned.
        await Run(vm.Offers[0].BuyCommand);
        var url = (Uri)_launcher.Calls.Last().Args[0]!;
        Assert.Contains("offer=spring-sale", url.Query);

        await Run(vm.CheckForUpdatesCommand);
        Assert.True(vm.IsUpdateMessageVisible);
        Assert.Contains("not installed", vm.UpdateMessageText);
    }

    [AvaloniaFact]
    public async Task Share_copies_the_link_opens_a_channel_and_saves_the_QR_as_PNG()
    {
        var vm = _sp.GetRequiredService<ShareViewModel>();
        await Run(vm.CopyLinkCommand);
        // Single also proves the copy made exactly one clipboard call.
        Assert.Equal(vm.LinkUrl, _clipboard.Calls.Single().Args[0]);
        Assert.True(vm.IsLinkDone);

        // The first channel with PreFilled set is shared. This instance's launcher has no earlier
        // calls, so Single checks that sharing launched exactly once.
        var channel = vm.Channels.First(c => c.Channel.PreFilled);
        await Run(vm.ShareChannelCommand, channel);
        Assert.Single(_launcher.Calls);

        // The fake answers the save call with its Saved stream, so the QR bytes land there. The
        // slice below needs at least four bytes.
        await Run(vm.DownloadQrCommand);
        Assert.Equal("selletix-qr.png", _dialogs.Calls.Single(c => c.Name == "OpenSaveFileStreamAsync").Args[0]);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, _dialogs.Saved.ToArray()[..4]);
    }

    [AvaloniaFact]
    public async Task Agent_signs_up_for_the_chosen_OS_and_the_installed_page_forgets_a_device()
    {
        var download = _sp.GetRequiredService<AgentDownloadViewModel>();
        // "mac" is expected to go out as "macos". Bodies.Single shows it was the only request with
        // a body so far.
        download.SelectOsCommand.Execute("mac");
        download.NotifyEmail = "ana@example.org";
        download.NotifyCommand.Execute(null);
        Ui.Until(() => download.IsSubmitted);
        Assert.Contains("\"os\":\"macos\"", _server.Bodies.Single());

        // A device is registered straight into the registry before the installed page's view model
        // is resolved.
        await _sp.GetRequiredService<IDeviceRegistryService>().RegisterOrUpdateAsync("dev-1", "Kitchen phone");
        var vm = _sp.GetRequiredService<AgentInstalledViewModel>();
        var view = new AgentInstalledView { DataContext = vm };
        var window = new Window { Content = view, Width = 1200, Height = 900 };
        window.Show();
        Ui.Until(() => vm.HasDevices);
        // Queued UI jobs run here so the device row's button is in the visual tree for the search
        // below.
        Dispatcher.UIThread.RunJobs();
        // Single requires exactly one button bound to a device item, the one registered above. It
        // throws if there are none or several.
        var forget = view.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext is AgentDeviceItemViewModel);
        forget.Command!.Execute(null);
        Ui.Until(() => !vm.HasDevices);
        Assert.Empty(_sp.GetRequiredService<IDeviceRegistryService>().GetAllDevices());
        window.Close();
    }

    public void Dispose()
    {
        // The provider is disposed before the host.
        _sp.Dispose();
        _host.Dispose();
    }

    /// <summary>The stand-in's answers by path; records each request's path and body.</summary>
    internal sealed class Server : HttpMessageHandler
    {
        /// <summary>
        /// Paths gets every request, but Bodies only those with content, so the two lists' indices
        /// need not line up.
        /// </summary>
        public List<string> Paths { get; } = new();
        public List<string> Bodies { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            Paths.Add(path);
            if (request.Content is not null) Bodies.Add(await request.Content.ReadAsStringAsync(ct));
            // This round-trip "o" timestamp is used for n1 and for serverTimeUtc.
            var today = DateTime.UtcNow.ToString("o");
            // Any path without an arm gets a 404 with an empty JSON object.
            var (status, json) = path switch
            {
                "/api/messages" => (200, $$"""{"messages":[{"id":"n1","kind":"update","title":"New version","body":"b","createdUtc":"{{today}}"},{"id":"n2","kind":"import","title":"Import failed","body":"b","createdUtc":"{{DateTime.UtcNow.AddDays(-3):o}}"}],"serverTimeUtc":"{{today}}"}"""),
                "/api/offers" => (200, """{"offers":[{"id":"spring-sale","title":"Spring","targetTier":"pro","priceAmount":1900,"currency":"EUR","discountPercent":30}]}"""),
                "/api/license/activate" => (404, """{"error":"license_not_found"}"""),
                "/api/notify" => (200, """{"status":"subscribed"}"""),
                _ => (404, "{}"),
            };
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>Answers any interface call by its return type (confirm: yes, save: a memory stream) and records it.</summary>
    public class Fake : DispatchProxy
    {
        public List<(string Name, object?[] Args)> Calls { get; } = new();
        public MemoryStream Saved { get; } = new();

        /// <summary>
        /// Create&lt;T, Fake&gt; makes an object that implements T and derives from Fake. The cast
        /// through object exposes its recorder, and T has to be an interface.
        /// </summary>
        public static T Of<T>(out Fake fake) where T : class
        {
            var proxy = Create<T, Fake>();
            fake = (Fake)(object)proxy;
            return proxy;
        }

        /// <summary>
        /// Task&lt;bool&gt; calls get true, Task&lt;Stream?&gt; calls get the same Saved stream
        /// each time without a reset, Task calls complete at once, and anything else gets null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // A call with no arguments is recorded with an empty array.
            Calls.Add((method!.Name, args ?? []));
            var type = method.ReturnType;
            if (type == typeof(Task<bool>)) return Task.FromResult(true);
            if (type == typeof(Task<Stream?>)) return Task.FromResult<Stream?>(Saved);
            return type == typeof(Task) ? Task.CompletedTask : null;
        }
    }
}
