/*
 * Sets up the app at launch: it reads command-line flags into static properties, registers
 * services in a dependency-injection container, publishes the built provider through the static
 * Services property, and then creates and activates the main window. Services is assigned before
 * the window is created, so it is already set when MainWindow is constructed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using DralaDor.Api;
using DralaDor.App.Services;
using DralaDor.App.ViewModels;
using DralaDor.Core;
using DralaDor.Playback;

namespace DralaDor.App;

public partial class App : Application
{
    private Window? _window;

    public static IServiceProvider Services { get; private set; } = null!;
    public static bool AutoPlay { get; private set; }
    public static bool Legacy { get; private set; }
    public static bool Bench { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var argv = Environment.GetCommandLineArgs();
        Bench = argv.Contains("--bench");
        // Passing --bench also turns on autoplay, whether or not --autoplay is given.
        AutoPlay = Bench || argv.Contains("--autoplay");
        Legacy = argv.Contains("--legacy-playback");

        var services = new ServiceCollection();
        // The options objects are loaded right away during registration, unlike the factory
        // registrations, which run on first resolve.
        services.AddSingleton(StorageOptions.Load());
        // A single shared HttpClient with a 15-second timeout, which the catalog, account and
        // update services all resolve.
        services.AddSingleton(_ =>
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("DralaDor-Windows/0.1");
            return client;
        });
        services.AddSingleton<ICatalogService>(sp =>
        {
            var catalogArg = argv.FirstOrDefault(a => a.StartsWith("--catalog-url=", StringComparison.Ordinal));
            // Split with a count of 2 keeps everything after the first '=' in the URL. If the flag
            // is absent or the value is not an absolute URI, catalogUrl is null.
            var catalogUrl = Uri.TryCreate(catalogArg?.Split('=', 2)[1], UriKind.Absolute, out var parsedUrl)
                ? parsedUrl
                : null;
            return new CatalogClient(sp.GetRequiredService<HttpClient>(), null, catalogUrl);
        });
        services.AddSingleton(AccountOptions.Load());
        // LibraryStore is registered further down, which works because the factory runs only when
        // resolved.
        services.AddSingleton(sp => new AccountService(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<AccountOptions>(),
            sp.GetRequiredService<LibraryStore>()));
        // ISyncService is the same AccountService instance, not a second one.
        services.AddSingleton<ISyncService>(sp => sp.GetRequiredService<AccountService>());
        services.AddSingleton<MediaPlayerService>(sp =>
        {
            var storageOptions = sp.GetRequiredService<StorageOptions>();
            var playbackOptions = PlaybackOptions.Load();
            return new MediaPlayerService(
                new AudioCache(
                    new HttpClient { Timeout = TimeSpan.FromMinutes(5) },
                    Path.Combine(storageOptions.CacheDir, "audio"),
                    storageOptions.AudioCacheMaxMB * 1024L * 1024L),
                Path.Combine(storageOptions.DataDir, "codecs.txt"),
                Legacy,
                playbackOptions.PreferOpus,
                playbackOptions.PreBufferSeconds,
                playbackOptions.PreBufferMaxWaitMs);
        });
        services.AddSingleton<IPlaybackService>(sp => sp.GetRequiredService<MediaPlayerService>());
        services.AddSingleton<PlayQueue>();
        services.AddSingleton(BrandOptions.Load());
        services.AddSingleton<LibraryStore>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton(UpdateOptions.Load());
        services.AddSingleton(sp => new UpdateService(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<LibraryStore>(),
            sp.GetRequiredService<StorageOptions>(),
            sp.GetRequiredService<UpdateOptions>()));
        services.AddSingleton<CeoService>();
        Services = services.BuildServiceProvider();

        _window = new MainWindow();
        _window.Activate();
    }
}
