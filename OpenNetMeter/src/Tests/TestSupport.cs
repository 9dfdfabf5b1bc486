/*
 * Shared setup for the tests. An assembly attribute points the Avalonia headless xUnit runner at
 * TestAppBuilder, and a module initializer sends the app's data folder to a temporary directory.
 * TestData makes fresh temporary folders, settings and summary view models, and has a polling
 * helper for asynchronous work. The fakes stand in for the capture service, the UI dispatcher,
 * link opening and the save dialog, so tests drive traffic, adapter changes and file choices
 * directly.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Properties;
using OpenNetMeter.Services;
using OpenNetMeter.ViewModels;

[assembly: AvaloniaTestApplication(typeof(OpenNetMeter.Tests.TestAppBuilder))]

namespace OpenNetMeter.Tests;

/// <summary>
/// The app's own App on the headless platform, drawing with Skia so frames can be captured.
/// </summary>
public static class TestAppBuilder
{
    /// <summary>
    /// Real Skia drawing is enabled instead of headless drawing, so CaptureRenderedFrame returns
    /// pixels; the chart test depends on this.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// Keeps the app's data folder (settings, database, log) out of the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("onm-tests-").FullName);
}

internal static class TestData
{
    /// <summary>
    /// Every call makes a new temporary directory, so files of different tests never share a path.
    /// </summary>
    public static string NewFolder() => Directory.CreateTempSubdirectory("onm-").FullName;

    /// <summary>
    /// The settings path is in a brand-new folder, so no earlier settings file is there.
    /// </summary>
    public static AppSettings NewSettings() => AppSettings.Load(Path.Combine(NewFolder(), "settings.json"));

    /// <summary>
    /// The inline dispatcher runs posted work synchronously, so view model updates are visible as
    /// soon as Send or Tick returns.
    /// </summary>
    public static SummaryViewModel NewSummary(FakeCapture capture, AppSettings settings, string dbPath, IFileSaveDialogService? saveDialog = null)
        => new(capture, settings, dbPath, new InlineDispatcher(), new PlaceholderProcessIconService(),
            new FakeLinks(), saveDialog ?? new PlaceholderFileSaveDialogService(), new PlaceholderFileRevealService());

    /// <summary>
    /// Polls up to 100 times, 50 ms apart (about 5 s), then asserts. A condition that never holds
    /// therefore fails the test instead of hanging it.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}

/// <summary>A capture service whose adapter and traffic the test sets.</summary>
internal sealed class FakeCapture : INetworkCaptureService
{
    public event EventHandler<NetworkSnapshotChangedEventArgs>? NetworkChanged;
    public event EventHandler<NetworkTrafficBatchEventArgs>? TrafficBatchObserved;

    /// <summary>
    /// The capture starts on eth0 with id "id-eth0", which is the adapter the summary tests expect.
    /// </summary>
    public NetworkSnapshotChangedEventArgs CurrentSnapshot { get; private set; } = new("eth0", "id-eth0");

    /// <summary>
    /// The snapshot is replaced before the event is raised, so handlers that read CurrentSnapshot
    /// see the new adapter.
    /// </summary>
    public void SwitchTo(string name, string id)
    {
        CurrentSnapshot = new(name, id);
        NetworkChanged?.Invoke(this, CurrentSnapshot);
    }

    /// <summary>
    /// The event is raised synchronously on the calling thread; with no subscriber the traffic is
    /// dropped.
    /// </summary>
    public void Send(params ProcessTraffic[] traffic)
        => TrafficBatchObserved?.Invoke(this, new NetworkTrafficBatchEventArgs(traffic));

    public void Start() { }
    public void Stop() { }
    public void Dispose() { }
    /// <summary>
    /// Only eth0 is offered.
    /// </summary>
    public IReadOnlyList<NetworkAdapterOption> GetAvailableAdapters() => [new("id-eth0", "eth0")];
    public void RefreshAdapterSelection() { }
}

internal sealed class InlineDispatcher : IUiDispatcher
{
    public bool CheckAccess() => true;
    public void Post(Action action) => action();
}

internal sealed class FakeLinks : IExternalLinkService
{
    /// <summary>
    /// Records each URI instead of opening it, so tests can inspect what would have been opened.
    /// </summary>
    public List<string> Opened { get; } = [];
    public void Open(string uri) => Opened.Add(uri);
}

internal sealed class FakeSaveDialog(string? path) : IFileSaveDialogService
{
    /// <summary>
    /// Setting Path to null or blank makes the dialog behave like a cancelled pick.
    /// </summary>
    public string? Path { get; set; } = path;
    public Task<string?> PickSavePathAsync(string title, string suggestedFileName, IReadOnlyList<FileTypeOption> fileTypes)
        => Task.FromResult(Path);
}
