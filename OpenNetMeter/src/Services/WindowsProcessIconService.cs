/*
 * Resolves process names to icon images, caches each result, and falls back to a default icon.
 * Callers use LoadIconAsync, where all requests for one name share a single TaskCompletionSource
 * under pendingLock, and the first queued name starts a background worker. The worker waits a
 * short window, drains the queue, and for each batch maps name stems to executable paths from one
 * process snapshot. It then loads the icons in parallel. Complete moves a name from pending into
 * cache and resolves its task. Windows icons become Avalonia bitmaps through an in-memory PNG.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using OpenNetMeter.PlatformAbstractions;
using OpenNetMeter.Utilities;
using Avalonia.Media.Imaging;
using SystemIcon = System.Drawing.Icon;
using SystemBitmap = System.Drawing.Bitmap;

namespace OpenNetMeter.Services
{
    /// <summary>
    /// Windows process icon provider.
    ///
    /// Icons are loaded in batches on background threads. A batch takes a single
    /// process snapshot, resolves all icons, and completes every request exactly once.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class WindowsProcessIconService : IProcessIconService
    {
        /// <summary>
        /// Lazy builds the default bitmap once, on first use; CreateDefaultIcon can return null, so
        /// every consumer must tolerate a null default.
        /// </summary>
        private static readonly Lazy<Bitmap?> DefaultIcon = new Lazy<Bitmap?>(CreateDefaultIcon);

        /// <summary>
        /// Cached results are keyed case-insensitively and include default or null results, so a
        /// name that fell back is never retried.
        /// </summary>
        private readonly ConcurrentDictionary<string, object?> cache =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A name has an entry here from the moment it is queued until Complete removes it; the
        /// dictionary is only touched under pendingLock.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<object?>> pending =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A name is added only when its pending entry is created, so it appears at most once while
        /// outstanding.
        /// </summary>
        private readonly List<string> queue = [];

        /// <summary>
        /// Guards pending, queue and workerRunning, and makes the check-then-add in LoadIconAsync
        /// atomic.
        /// </summary>
        private readonly object pendingLock = new();
        /// <summary>
        /// Injected delegates let the internal constructor swap the snapshot, loader, default,
        /// delay and logging.
        /// </summary>
        private readonly Func<IReadOnlySet<string>, IReadOnlyDictionary<string, string>> snapshotExecutablePaths;
        private readonly Func<string, object?> loadIconFromPath;
        private readonly Func<object?> getDefaultIcon;
        private readonly Func<Task>? waitForBatch;
        private readonly int iconParallelism;
        private readonly Action<string, Exception> logError;

        private const int IconParallelism = 3;

        private static readonly TimeSpan BatchWindow = TimeSpan.FromMilliseconds(20);

        /// <summary>
        /// True while a worker task owns the queue; it is read and written only under pendingLock,
        /// so at most one worker runs.
        /// </summary>
        private bool workerRunning;

        public WindowsProcessIconService()
            : this(
                SnapshotExecutablePaths,
                LoadIconFromPath,
                () => DefaultIcon.Value,
                waitForBatch: () => Task.Delay(BatchWindow),
                iconParallelism: IconParallelism,
                logError: (message, ex) => EventLogger.Error(message, ex, 3001))
        {
            // Start loading the default icon in the background.
            _ = Task.Run(() => DefaultIcon.Value);
        }

        internal WindowsProcessIconService(
            Func<IReadOnlySet<string>, IReadOnlyDictionary<string, string>> snapshotExecutablePaths,
            Func<string, object?> loadIconFromPath,
            Func<object?> getDefaultIcon,
            Func<Task>? waitForBatch,
            int iconParallelism,
            Action<string, Exception> logError)
        {
            this.snapshotExecutablePaths = snapshotExecutablePaths;
            this.loadIconFromPath = loadIconFromPath;
            this.getDefaultIcon = getDefaultIcon;
            this.waitForBatch = waitForBatch;
            // A value of 0 or less becomes 1, so Parallel.ForEach never receives 0 (which it
            // rejects) or -1 (unbounded).
            this.iconParallelism = Math.Max(1, iconParallelism);
            this.logError = logError;
        }

        /// <summary>
        /// Never starts a load: it returns the cached icon or the default, and blank names always
        /// get the default.
        /// </summary>
        public object? GetCachedIcon(string processName)
        {
            return !string.IsNullOrWhiteSpace(processName) &&
                   cache.TryGetValue(processName, out var icon)
                ? icon
                : getDefaultIcon();
        }

        public Task<object?> LoadIconAsync(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName))
                return Task.FromResult(getDefaultIcon());

            // This lock-free fast path is sound because ConcurrentDictionary reads are
            // thread-safe.
            if (cache.TryGetValue(processName, out var icon))
                return Task.FromResult(icon);

            lock (pendingLock)
            {
                // The name is checked again under the lock because Complete may have cached it
                // between the first check and acquiring the lock.
                if (cache.TryGetValue(processName, out icon))
                    return Task.FromResult(icon);

                if (!pending.TryGetValue(processName, out var request))
                {
                    // RunContinuationsAsynchronously keeps awaiting callers from running inline
                    // inside Complete on the worker thread.
                    request = new TaskCompletionSource<object?>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    pending[processName] = request;
                    queue.Add(processName);

                    // Only a request arriving while no worker runs launches one; later requests
                    // join the running worker's queue.
                    if (!workerRunning)
                    {
                        workerRunning = true;
                        _ = Task.Run(RunWorkerAsync);
                    }
                }

                return request.Task;
            }
        }

        private async Task RunWorkerAsync()
        {
            try
            {
                // Waiting first (20 ms by default) lets requests arriving close together share one
                // batch and therefore one process snapshot.
                if (waitForBatch is not null)
                    await waitForBatch().ConfigureAwait(false);

                while (true)
                {
                    string[] batch;

                    lock (pendingLock)
                    {
                        // The flag is cleared in the same lock as the empty check, so a request
                        // queued after this return sees false and starts a new worker, leaving no
                        // name stranded.
                        if (queue.Count == 0)
                        {
                            workerRunning = false;
                            return;
                        }

                        // The queue is copied and cleared under the lock, so requests made during
                        // LoadBatch land in the next iteration.
                        batch = queue.ToArray();
                        queue.Clear();
                    }

                    LoadBatch(batch);
                }
            }
            catch (Exception ex)
            {
                // Any escaping failure resolves every pending request with the default, including
                // names not yet batched, and resets the worker flag.
                logError("Failed to load process icons", ex);
                FailAllPending();
            }
        }

        private void LoadBatch(string[] names)
        {
            try
            {
                // Each name maps to its stem because ProcessName has no extension; for example,
                // "notepad.exe" maps to "notepad". Keys are unique because pending is
                // case-insensitive.
                var stems = names.ToDictionary(
                    name => name,
                    Path.GetFileNameWithoutExtension,
                    StringComparer.OrdinalIgnoreCase);
                // "app" and "app.exe" share the stem "app", so the set removes duplicates and
                // blank stems.
                var wantedStems = stems.Values
                    .Where(stem => !string.IsNullOrWhiteSpace(stem))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // The map starts empty so names still resolve to defaults when no stem is wanted
                // or the snapshot throws.
                IReadOnlyDictionary<string, string> paths = new Dictionary<string, string>();

                if (wantedStems.Count > 0)
                {
                    try
                    {
                        paths = snapshotExecutablePaths(wantedStems);
                    }
                    catch (Exception ex)
                    {
                        logError("Failed to resolve process icons", ex);
                    }
                }

                // Up to iconParallelism icons load at once, and each result is passed straight to
                // Complete.
                Parallel.ForEach(
                    names,
                    new ParallelOptions { MaxDegreeOfParallelism = iconParallelism },
                    name => Complete(name, LoadIconOrDefault(name, stems[name], paths)));
            }
            catch (Exception ex)
            {
                logError("Failed to load a batch of process icons", ex);
            }
            finally
            {
                // This runs after success or failure; names already completed are no longer
                // pending, so Complete ignores them and only leftovers get the default.
                foreach (var name in names)
                    Complete(name, getDefaultIcon());
            }
        }

        private object? LoadIconOrDefault(
            string name,
            string stem,
            IReadOnlyDictionary<string, string> paths)
        {
            // The icon loads only if the snapshot found a running process whose name matches the
            // stem; otherwise the default is returned.
            if (string.IsNullOrWhiteSpace(stem) || !paths.TryGetValue(stem, out var executablePath))
                return getDefaultIcon();

            try
            {
                // A null result from the loader becomes the default.
                return loadIconFromPath(executablePath) ?? getDefaultIcon();
            }
            catch (Exception ex)
            {
                logError($"Failed to load process icon for '{name}'", ex);
                return getDefaultIcon();
            }
        }

        private void Complete(string name, object? icon)
        {
            TaskCompletionSource<object?> request;

            lock (pendingLock)
            {
                // A name that is no longer pending is skipped without touching the cache, so the
                // first result wins and later calls are harmless.
                if (!pending.Remove(name, out request!))
                    return;

                cache[name] = icon;
            }

            // The task is resolved outside the lock so pendingLock is not held while setting the
            // result.
            request.TrySetResult(icon);
        }

        /// <summary>
        /// All pending keys are read, not just the queue, so names inside an interrupted batch are
        /// resolved too.
        /// </summary>
        private void FailAllPending()
        {
            string[] names;

            lock (pendingLock)
            {
                names = pending.Keys.ToArray();
                queue.Clear();
                workerRunning = false;
            }

            foreach (var name in names)
                Complete(name, getDefaultIcon());
        }

        /// <summary>
        /// Uses one Process.GetProcesses snapshot, and the first accessible process with a usable
        /// path wins for each name.
        /// </summary>
        private static IReadOnlyDictionary<string, string> SnapshotExecutablePaths(
            IReadOnlySet<string> wantedNames)
        {
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            Process[] processes;

            try
            {
                processes = Process.GetProcesses();
            }
            catch (Exception ex)
            {
                EventLogger.Error(
                    "Failed to take a process snapshot for icons",
                    ex,
                    3001);

                return paths;
            }

            try
            {
                foreach (var process in processes)
                {
                    string? processName = null;

                    try
                    {
                        processName = process.ProcessName;

                        // wantedNames comes from LoadBatch with a case-insensitive comparer, so
                        // name matching ignores case.
                        if (!wantedNames.Contains(processName) ||
                            paths.ContainsKey(processName))
                        {
                            continue;
                        }

                        var path = process.MainModule?.FileName;

                        // Only paths that exist on disk are passed on for icon extraction.
                        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                        {
                            paths[processName] = path;

                            // Stops scanning once every wanted name has a path.
                            if (paths.Count == wantedNames.Count)
                                break;
                        }
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                        when (ex.NativeErrorCode == 5 || ex.HResult == unchecked((int)0x80004005))
                    {
                        // Access denied / unable to query: expected for protected/system
                        // processes; fall back to the default icon without any logging.
                    }
                    catch (InvalidOperationException)
                    {
                        // Expected for protected/system processes.
                    }
                    catch (Exception ex)
                    {
                        EventLogger.Error(
                            $"Failed to fetch the executable path of process '{processName}'",
                            ex,
                            3001);
                    }
                }
            }
            finally
            {
                // Every Process in the snapshot is disposed, including skipped ones.
                foreach (var process in processes)
                    process.Dispose();
            }

            return paths;
        }

        private static Bitmap? LoadIconFromPath(string path)
        {
            try
            {
                // ExtractAssociatedIcon returns the icon Windows associates with the file.
                using var icon = SystemIcon.ExtractAssociatedIcon(path);

                if (icon is null)
                    return DefaultIcon.Value;

                // Avalonia's Bitmap cannot take a System.Drawing image directly, so the image is
                // saved as PNG and the stream is rewound before decoding.
                using var bitmap = icon.ToBitmap();
                using var stream = new MemoryStream();

                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;

                return new Bitmap(stream);
            }
            catch (Exception ex)
            {
                EventLogger.Error(
                    $"Failed to fetch icon from '{path}'",
                    ex,
                    3001);

                return DefaultIcon.Value;
            }
        }

        private static Bitmap? CreateDefaultIcon()
        {
            try
            {
                // Cloning the shared Application icon lets the using dispose the copy rather than
                // the system instance.
                using var icon = (SystemIcon)System.Drawing.SystemIcons.Application.Clone();
                using var bitmap = icon.ToBitmap();
                using var stream = new MemoryStream();

                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;

                return new Bitmap(stream);
            }
            catch (Exception ex)
            {
                EventLogger.Error(
                    "Failed to create default process icon",
                    ex,
                    3001);

                // A null here becomes the permanent Lazy value, so callers get a null default
                // icon.
                return null;
            }
        }
    }
}
