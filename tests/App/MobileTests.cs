/*
 * The Mobile pages as the program builds them: receiving from a phone (listen, pair with the code,
 * name the device, a live upload, stop and the summary), the prompt to change the default library,
 * the Recent page's sessions of what arrived, and the coming-soon page's beta sign-up in the page's
 * language.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PhotoCleaner.Avalonia.Services;
using PhotoCleaner.Avalonia.ViewModels;
using PhotoCleaner.Avalonia.Views;
using PhotoCleaner.Desktop.Security;
using PhotoCleaner.Desktop.Services;
using PhotoCleaner.Shared.Configuration;
using PhotoOrganizer.Core.Interfaces;
using PhotoOrganizer.Core.Options;
using SkiaSharp;

namespace Selletix.Tests.App;

/// <summary>
/// Tests the mobile pages against a container built by App.ConfigureServices, with Dialogs
/// registered afterwards to answer every dialog. The receive test plays the phone over HTTP on the
/// loopback address: it reads the token, port and secret from the QR payload, pairs, confirms with
/// the code the desktop shows, then sends a batch and an upload signed with a key derived from the
/// secret. The other tests check the change-default prompt, the grouping of arrivals into sessions
/// on the Recent page, and the beta sign-up request. Show renders a view in a temporary window so
/// that rows and tiles built in code are created.
/// </summary>
public class MobileTests
{
    private static ServiceProvider Services(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        PhotoCleaner.Avalonia.App.ConfigureServices(services);
        // Registered after ConfigureServices, so that resolving a single IDialogService returns
        // this one, the last registration.
        services.AddSingleton<IDialogService, Dialogs>();
        // Lets a test override options or HTTP handlers after the app's own registrations.
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>Lays the page out in a window, building its code-made rows and tiles.</summary>
    private static void Show(Control page)
    {
        // A fixed window size gives the layout pass real space to build the page's rows into.
        var window = new Window { Content = page, Width = 1200, Height = 900 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_phone_pairs_with_the_code_sends_a_photo_live_and_the_summary_counts_it()
    {
        using var host = new CoreHost();
        using var sp = Services();
        var library = sp.GetRequiredService<ILibraryService>().AddOrGet(host.Path("library"), out _);
        var vm = sp.GetRequiredService<MobileReceiveViewModel>();
        vm.OutputDirectory = library.DirectoryPath;
        // The page refuses a library inside the temporary folder, where the test's folders are.
        var tmp = Environment.GetEnvironmentVariable("TMPDIR");
        // Points the temporary folder at a subfolder of the host, so the library folder no longer
        // lies inside it. The finally block restores the previous value even if starting fails.
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(host.Path("tmp")).FullName);
        // The command is awaited through IAsyncRelayCommand so that the listener is running and
        // the QR payload is filled before the test reads it.
        try { await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)vm.StartSyncCommand).ExecuteAsync(null); }
        finally { Environment.SetEnvironmentVariable("TMPDIR", tmp); }
        Assert.True(vm.IsWaitingForScan);
        Assert.NotNull(vm.QrCodeImage);
        using var qr = JsonDocument.Parse(vm.QrPayload);
        var token = qr.RootElement.GetProperty("sessionToken").GetString()!;
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{qr.RootElement.GetProperty("port").GetInt32()}/") };
        try
        {
            await http.PostAsJsonAsync("pair", new PairRequest(token, "phone-7", "Pixel"));
            // The pair request makes the desktop show a four-digit code.
            Ui.Until(() => vm.PairingCode.Length == 4);
            // Adding 1 modulo 10000 always gives a different four-digit code: "0412" becomes
            // "0413", and "9999" wraps to "0000".
            var wrong = ((int.Parse(vm.PairingCode) + 1) % 10000).ToString("0000");
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("pair/confirm", new ConfirmRequest(token, wrong))).StatusCode);
            var confirm = await http.PostAsJsonAsync("pair/confirm", new ConfirmRequest(token, vm.PairingCode));
            // The token that comes back with a correct confirmation is sent on every later signed
            // request.
            var jwt = (await confirm.Content.ReadFromJsonAsync<ConfirmResponse>())!.Jwt;
            // The device gets its name from the identity dialog answer in Dialogs.
            Ui.Until(() => vm.KnownDevices.Any(d => d.DisplayName == "Kitchen phone"));
            Show(new MobileReceiveView { DataContext = vm });

            // The signing key is derived from the QR secret and this device id; Send signs each
            // request with that key and the token.
            var key = RequestSignature.DeriveDeviceSecret(Convert.FromBase64String(qr.RootElement.GetProperty("secret").GetString()!), "phone-7");
            Task<HttpResponseMessage> Send(HttpMethod method, string path, byte[] body) =>
                http.SendAsync(Desktop.MobileReceiveTests.Signed(key, jwt, method, path, body));
            // The batch announces two assets, so two placeholders appear before any bytes arrive.
            await Send(HttpMethod.Post, "/batch", JsonSerializer.SerializeToUtf8Bytes(new BatchRequest(library.Id, [new("a1", "a.jpg", false), new("a2", "b.jpg", false)])));
            Ui.Until(() => vm.IsSyncing && vm.ReceivedPhotos.Count == 2);
            var photo = File.ReadAllBytes(TestMedia.Jpeg(host.Path("phone", "a.jpg"), SKColors.Red));
            // Only a1 is uploaded, with a taken time and no thumbnail; the desktop answers with no
            // content.
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Put, "/upload?asset=a1&taken=2022-03-04T10:00:00&thumb=0", photo)).StatusCode);
            Ui.Until(() => vm.ReceivedPhotoCount == 1);
            Assert.Equal("1 / 2", vm.ProgressCountFormatted);
            // The saved location is built from year, month and day folders joined with " › ",
            // which is why the separator is replaced to match.
            Assert.Equal(Path.Combine("2022", "03", "04").Replace(Path.DirectorySeparatorChar.ToString(), " › "), vm.SavedToDetail);

            // Cancelling mid-sync goes straight to the summary with the one photo received; the
            // announced but unsent a2 is dropped from the list.
            vm.CancelSyncCommand.Execute(null);
            Assert.True(vm.IsSummary);
            Assert.Equal((1, "Kitchen phone"), (vm.SummaryPhotoCount, vm.SummaryDeviceName));
            Assert.Single(vm.ReceivedPhotos);
        }
        finally { vm.CancelSyncCommand.Execute(null); }
    }

    [AvaloniaFact]
    public void Picking_another_library_asks_to_change_the_default_and_names_the_pick()
    {
        using var host = new CoreHost();
        using var sp = Services();
        var libraries = sp.GetRequiredService<ILibraryService>();
        var a = libraries.AddOrGet(host.Path("A"), out _);
        var b = libraries.AddOrGet(host.Path("Holidays"), out _);
        libraries.SetDefault(a.Id);
        libraries.MarkDefaultPromptAnswered();
        // Unlike the first-use prompt, this flag makes picking another library ask about the
        // default.
        libraries.AskToChangeDefault = true;
        var vm = sp.GetRequiredService<MobileReceiveViewModel>();
        vm.OutputDirectory = a.DirectoryPath;
        var page = new MobileReceiveView { DataContext = vm };
        var window = new Window { Content = page, Width = 1200, Height = 900 };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        vm.LibraryOptions.First(o => o.Id == b.Id).SelectCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.IsConfirmDialogVisible);
        // Checks that the bound text is actually rendered in the page and that it names the picked
        // library.
        Assert.Contains(page.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.ConfirmChangeMessage && t.Text.Contains(b.Name));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Recent_shows_arrivals_as_sessions_per_device_and_filters_them_by_media()
    {
        using var host = new CoreHost();
        using var sp = Services();
        // Registers the device first, so the session label can show its name instead of its id.
        await sp.GetRequiredService<IDeviceRegistryService>().RegisterOrUpdateAsync("phone-7", "Kitchen phone", "android");
        var recent = sp.GetRequiredService<IRecentSyncService>();
        var a = TestMedia.Jpeg(host.Path("lib", "a.jpg"), SKColors.Red);
        var v = TestMedia.Video(host.Path("lib"), new DateTime(2022, 1, 1));
        recent.Record(a, "a.jpg", "", "phone-7", 100);
        recent.Record(v, Path.GetFileName(v), "", "phone-7", 100);
        var vm = sp.GetRequiredService<RecentSyncViewModel>();
        // Two arrivals from the same device form one session holding two items.
        Ui.Until(() => vm.Sessions.Count == 1 && vm.Sessions[0].Items.Count == 2);
        Assert.Contains("Kitchen phone", vm.Sessions[0].SourceLabel);
        Show(new RecentSyncView { DataContext = vm });

        vm.SelectMediaTypeCommand.Execute("video");
        // The video filter keeps the session but leaves only the video in it.
        Ui.Until(() => vm.Sessions.Count == 1 && vm.Sessions[0].Items.Count == 1);
        Assert.True(vm.Sessions[0].Items[0].Photo.IsVideo);
    }

    [AvaloniaFact]
    public async Task The_beta_sign_up_sends_the_address_in_the_page_language()
    {
        var server = new PagesTests.Server();
        using var host = new CoreHost();
        using var sp = Services(s =>
        {
            // The notify endpoint is replaced and every HttpClient is routed through the recording
            // handler, so the request body can be read back.
            s.PostConfigure<ApiEndpointsOptions>(o => o.NotifySignup = ResolvedUrl.FromResolved("http://stand-in.test/api/notify"));
            s.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => server));
        });
        var vm = sp.GetRequiredService<MobileComingSoonViewModel>();
        Show(new MobileComingSoonView { DataContext = vm });
        var language = LocalizationManager.Instance.Language;
        // Switched after the page is shown, so the language is read when the request is sent; the
        // finally block restores it for other tests.
        LocalizationManager.Instance.Language = "de";
        try
        {
            vm.BetaEmail = "ana@example.org";
            vm.NotifyCommand.Execute(null);
            Ui.Until(() => vm.IsSubmitted);
            var sent = JsonDocument.Parse(server.Bodies.Single()).RootElement;
            // The body carries the address, the current UI language and the app name "mobile".
            Assert.Equal(("ana@example.org", "de", "mobile"),
                (sent.GetProperty("email").GetString(), sent.GetProperty("language").GetString(), sent.GetProperty("app").GetString()));
        }
        finally { LocalizationManager.Instance.Language = language; }
    }

    /// <summary>The desktop's answers: allow each device, name a new one "Kitchen phone".</summary>
    private sealed class Dialogs : IDialogService
    {
        public void ShowMessage(string message, string title = "", string buttonText = "") { }
        /// <summary>
        /// Returns no handle, so a caller that closes a sticky message gets null.
        /// </summary>
        public IDialogHandle ShowStickyMessage(string message, string title = "") => null!;
        public void ShowError(string message, string title = "") { }
        /// <summary>
        /// Every confirmation is answered yes, both here and in the async form.
        /// </summary>
        public bool ShowConfirmation(string message, string title = "") => true;
        public Task<bool> ShowConfirmationAsync(string message, string title = "") => Task.FromResult(true);
        public Task<string?> BrowseFolderAsync(string title = "") => Task.FromResult<string?>(null);
        public Task<IReadOnlyList<string>> PickMediaFilesAsync(string title = "") => Task.FromResult<IReadOnlyList<string>>([]);
        public Task<IReadOnlyList<string>> PickFoldersAsync(string title = "") => Task.FromResult<IReadOnlyList<string>>([]);
        public Task<Stream?> OpenSaveFileStreamAsync(string suggestedFileName) => Task.FromResult<Stream?>(null);
        /// <summary>
        /// List selections pick the first item.
        /// </summary>
        public int ShowListSelection(string title, List<string> items, string? message = null) => 0;
        public Task DisplayMessageAsync(string title, string message) => Task.CompletedTask;
        public Task<int> ShowListSelectionAsync(string title, List<string> items, string? message = null) => Task.FromResult(0);
        public Task<DeviceIdentityResult?> ShowDeviceIdentityDialogAsync(string title, string message, string newDeviceOptionLabel,
            string suggestedName, List<(string Id, string Name)> existingDevices) =>
            Task.FromResult<DeviceIdentityResult?>(new(true, null, "Kitchen phone"));
        public Task<string?> ShowLanguagePickerAsync() => Task.FromResult<string?>(null);
        /// <summary>
        /// The terms of service are accepted.
        /// </summary>
        public Task<bool> ShowTermsOfServiceAsync(string termsUrl, string termsVersion) => Task.FromResult(true);
    }
}
