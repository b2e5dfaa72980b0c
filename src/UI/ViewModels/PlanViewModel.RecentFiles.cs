/*
 * Keeps the recent-files list and the last-session document path in small text files under the
 * application data folder, and uses them to reopen a document at startup. Updates to these files,
 * and the last-session read, run under MruStoreMutex with a ten-second wait; if the lock is not
 * obtained, the work is silently skipped or a default is returned. Writes go to a .tmp file opened
 * with write-through, which is then moved over the target. Transient IO or access errors are
 * retried with short, growing sleeps. Reading the list yields null instead of an empty list when a
 * non-empty file cannot be read, so callers keep their current list instead of wiping it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel
{
    /// <summary>Stänger av skrivning till listan över senaste filer och till senaste session.</summary>
    internal static bool SuppressMruWrites { get; set; }

    /// <summary>
    /// Runs action while holding MruStoreMutex, skipping it if the lock is not free within ten
    /// seconds. Every exception, including those from action or from releasing the mutex, is
    /// swallowed.
    /// </summary>
    private static void RunWithMruStoreLock(Action action)
    {
        try
        {
            bool acquired;
            try
            {
                acquired = MruStoreMutex.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch (AbandonedMutexException)
            {
                // An AbandonedMutexException still hands ownership to this thread, so it counts as
                // acquired and must be released like a normal wait.
                acquired = true;
            }

            if (!acquired)
                return;
            try
            {
                action();
            }
            finally
            {
                try
                {
                    MruStoreMutex.ReleaseMutex();
                }
                catch
                {
                    /* ignore */
                }
            }
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Value-returning form of the lock helper. It returns defaultIfNotAcquired both when the lock
    /// times out and when anything inside throws.
    /// </summary>
    private static T RunWithMruStoreLock<T>(Func<T> func, T defaultIfNotAcquired = default!)
    {
        try
        {
            bool acquired;
            try
            {
                acquired = MruStoreMutex.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch (AbandonedMutexException)
            {
                acquired = true;
            }

            if (!acquired)
                return defaultIfNotAcquired;

            try
            {
                return func();
            }
            finally
            {
                try
                {
                    MruStoreMutex.ReleaseMutex();
                }
                catch
                {
                    /* ignore */
                }
            }
        }
        catch
        {
            return defaultIfNotAcquired;
        }
    }

    /// <summary>Öppna senaste session eller senast öppnade fil — körs efter fönster (ingen modal i event).</summary>
    public void TryLoadRecentFile(bool skipAutoload = false)
    {
        // skipAutoload lets the caller bypass every startup load, including the marker check.
        if (skipAutoload)
            return;

        // The marker from CloseAndExit suppresses exactly one autoload: it is deleted here and
        // loading stops, so the following start loads as usual.
        if (File.Exists(SuppressAutoloadOncePath))
        {
            try
            {
                File.Delete(SuppressAutoloadOncePath);
            }
            catch
            {
                /* ignore */
            }

            return;
        }

        // The last-session path takes priority. If it is missing or fails to load, the newest
        // recent file that still exists is tried instead.
        var last = ReadLastSessionDocumentPath();
        if (!string.IsNullOrEmpty(last) && File.Exists(last))
        {
            try
            {
                LoadFromFile(last, false);
                return;
            }
            catch (Exception ex)
            {
                StatusText = "Kunde inte öppna senaste session: " + ex.Message;
            }
        }

        var path = GetMostRecentPath();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return;
        try
        {
            LoadFromFile(path, false);
        }
        catch (Exception ex)
        {
            StatusText = "Kunde inte öppna senaste fil: " + ex.Message;
        }
    }

    private static string? GetMostRecentPath()
    {
        var list = ReadRecentPathsFromDisk();
        if (list == null)
            return null;
        // The list is newest-first because AddToRecentFiles inserts at index 0, so the first path
        // still on disk is the most recent usable one.
        return list.FirstOrDefault(File.Exists);
    }

    /// <returns>Tom lista om listfilen saknas eller är tom. <c>null</c> = kunde inte läsa listfilen (behåll menyn).</returns>
    private static List<string>? ReadRecentPathsFromDisk() =>
        ReadRecentMruLines();

    /// <summary>
    /// Reads the recent-files lines. It returns an empty list when there is no file, and null when
    /// the file has content but could not be read.
    /// </summary>
    private static List<string>? ReadRecentMruLines()
    {
        try
        {
            Directory.CreateDirectory(ValravanAppDataDir);
            // Migration step: when only the legacy single-path file exists, its trimmed text
            // becomes the only line of the new list file.
            if (!File.Exists(RecentMruPath) && File.Exists(RecentFilePathLegacy))
            {
                try
                {
                    var oneLegacy = File.ReadAllText(RecentFilePathLegacy).Trim();
                    if (oneLegacy.Length > 0)
                        WriteTextWithWriteThrough(RecentMruPath, oneLegacy);
                }
                catch
                {
                    /* ignore */
                }
            }

            if (!File.Exists(RecentMruPath))
            {
                return new List<string>();
            }

            // Up to eight reads. Transient errors on attempts 0–6 sleep 15, 30, … 105 ms, and the
            // eighth failure or any non-transient error ends the loop.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    return ReadMruFileLines(RecentMruPath);
                }
                catch (Exception ex) when (attempt < 7 && IsTransientDiskError(ex))
                {
                    Thread.Sleep(15 * (attempt + 1));
                }
                catch
                {
                    break;
                }
            }

            // A file that has bytes but could not be read gives null, so the menu is not cleared.
            // A zero length, or −1 when even the length cannot be read, counts as empty.
            if (TryGetFileLength(RecentMruPath) > 0)
            {
                return null;
            }

            return new List<string>();
        }
        catch
        {
            // Same rule when anything else threw, such as creating the app data folder.
            if (File.Exists(RecentMruPath) && TryGetFileLength(RecentMruPath) > 0)
            {
                return null;
            }

            return new List<string>();
        }
    }

    /// <summary>
    /// Returns −1 on any error. Callers only test for &gt; 0, so an unreadable length means "treat
    /// as empty".
    /// </summary>
    private static long TryGetFileLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return -1L;
        }
    }

    /// <summary>
    /// IOException covers sharing violations from another reader or writer. Only these and access
    /// errors are retried.
    /// </summary>
    private static bool IsTransientDiskError(Exception ex) =>
        ex is IOException or UnauthorizedAccessException;

    private static List<string> ReadMruFileLines(string path)
    {
        // Sharing Write and Delete lets the read open while another handle writes the file or it
        // is being replaced by a move.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var sr = new StreamReader(fs);
        var list = new List<string>();
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // Lines are trimmed and blank ones dropped, so stray whitespace never becomes a path
            // entry.
            var t = line.Trim();
            if (t.Length > 0)
                list.Add(t);
        }

        return list;
    }

    private void AddToRecentFiles(string path)
    {
        if (SuppressMruWrites)
            return;
        try
        {
            Directory.CreateDirectory(ValravanAppDataDir);
            // Normalising to a full path lets the case-insensitive removal below catch earlier
            // entries for the same file spelled differently.
            var full = Path.GetFullPath(path);
            RunWithMruStoreLock(() =>
            {
                // The last session is written in the same lock hold as the list update, so both
                // files change together.
                SetLastSessionDocumentPathCore(full);
                var list = ReadRecentMruLines();
                // An unreadable list is left untouched instead of being replaced by a one-entry
                // list; the last-session write has already happened.
                if (list == null)
                    return;
                list.RemoveAll(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase));
                list.Insert(0, full);
                // Keeps at most MaxRecentFiles entries, dropping the oldest from the end.
                while (list.Count > MaxRecentFiles)
                    list.RemoveAt(list.Count - 1);
                WriteAllLinesWithWriteThrough(RecentMruPath, list);
            });
            // The menu is refreshed after the lock is released, with its own read of the file.
            RefreshRecentFilesMenu();
        }
        catch
        {
            /* ignore */
        }
    }

    private static void WriteTextWithWriteThrough(string path, string contents)
    {
        // Three attempts with 20 and 40 ms sleeps. The third failure, or any non-transient error,
        // propagates to the caller.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                WriteTextWithWriteThroughCore(path, contents);
                return;
            }
            catch (Exception ex) when (attempt < 2 && IsTransientDiskError(ex))
            {
                Thread.Sleep(20 * (attempt + 1));
            }
        }
    }

    private static void WriteTextWithWriteThroughCore(string path, string contents)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // Writing a sibling .tmp file and moving it over the target with overwrite means readers
        // see either the old or the new content. UTF-8 without a BOM keeps the stored path free of
        // a leading marker.
        var tmp = path + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.Read, 4096,
                       FileOptions.WriteThrough))
            using (var sw = new StreamWriter(fs, new System.Text.UTF8Encoding(false)))
                sw.Write(contents);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // Removes the .tmp file if the write or move failed; after a successful move it no
            // longer exists.
            TryDeleteFile(tmp);
        }
    }

    private static void WriteAllLinesWithWriteThrough(string path, IEnumerable<string> lines)
    {
        // Materialised once, so every retry writes the same lines even if the source is a lazy
        // sequence.
        var listed = lines as IList<string> ?? lines.ToList();
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                WriteAllLinesWithWriteThroughCore(path, listed);
                return;
            }
            catch (Exception ex) when (attempt < 2 && IsTransientDiskError(ex))
            {
                Thread.Sleep(20 * (attempt + 1));
            }
        }
    }

    private static void WriteAllLinesWithWriteThroughCore(string path, IList<string> lines)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.Read, 4096,
                       FileOptions.WriteThrough))
            using (var sw = new StreamWriter(fs, new System.Text.UTF8Encoding(false)))
            {
                foreach (var line in lines)
                    sw.WriteLine(line);
            }

            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            TryDeleteFile(tmp);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            /* ignore */
        }
    }

    private static string? ReadLastSessionDocumentPath()
    {
        // A null from the locked read may mean a missing file or an unobtained lock, so it reads
        // once more without the lock when the file exists.
        var fromLock = RunWithMruStoreLock(ReadLastSessionDocumentPathCore);
        if (fromLock != null)
            return fromLock;
        // Utan låset: läs filen direkt om den finns.
        return File.Exists(LastSessionDocumentPath) ? ReadLastSessionDocumentPathCore() : null;
    }

    private static string? ReadLastSessionDocumentPathCore()
    {
        try
        {
            if (!File.Exists(LastSessionDocumentPath))
                return null;
            // Six attempts, sleeping 12 to 60 ms between transient failures. Any other error
            // reaches the outer catch and yields null.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    using var fs = new FileStream(LastSessionDocumentPath, FileMode.Open,
                        FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                    using var sr = new StreamReader(fs);
                    // Content that is empty or only whitespace counts as no session.
                    var t = (sr.ReadToEnd() ?? "").Trim();
                    return t.Length == 0 ? null : t;
                }
                catch (Exception ex) when (attempt < 5 && IsTransientDiskError(ex))
                {
                    Thread.Sleep(12 * (attempt + 1));
                }
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <param name="fullPath">Sökväg till dokumentet, eller <c>null</c> för att rensa senaste session.</param>
    private void SetLastSessionDocumentPath(string? fullPath)
    {
        // With SuppressMruWrites set, neither clearing nor recording the last session touches
        // disk.
        if (SuppressMruWrites)
            return;
        try
        {
            RunWithMruStoreLock(() => SetLastSessionDocumentPathCore(fullPath));
        }
        catch
        {
            /* ignore */
        }
    }

    private static void SetLastSessionDocumentPathCore(string? fullPath)
    {
        Directory.CreateDirectory(ValravanAppDataDir);
        // Null or whitespace means clear: the file is deleted, retrying transient errors up to
        // four times in total. Otherwise the normalised full path is written.
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            for (var attempt = 0; attempt < 4; attempt++)
            {
                try
                {
                    if (File.Exists(LastSessionDocumentPath))
                        File.Delete(LastSessionDocumentPath);
                }
                catch (Exception ex) when (attempt < 3 && IsTransientDiskError(ex))
                {
                    Thread.Sleep(12 * (attempt + 1));
                    continue;
                }

                break;
            }

            return;
        }

        var path = Path.GetFullPath(fullPath);
        WriteTextWithWriteThrough(LastSessionDocumentPath, path);
    }

    private void RefreshRecentFilesMenu()
    {
        // A null read keeps the current menu entries, adding only a placeholder when the menu is
        // empty. Otherwise the menu is rebuilt from the listed paths that still exist.
        var loaded = ReadRecentPathsFromDisk();
        if (loaded == null)
        {
            if (RecentFiles.Count == 0)
                RecentFiles.Add(RecentFileEntry.CreatePlaceholder());
            OnPropertyChanged(nameof(HasRecentFiles));
            return;
        }

        RecentFiles.Clear();
        foreach (var p in loaded)
        {
            if (File.Exists(p))
                RecentFiles.Add(new RecentFileEntry { FullPath = p });
        }

        // The placeholder keeps the menu from being empty when no listed file exists.
        if (RecentFiles.Count == 0)
            RecentFiles.Add(RecentFileEntry.CreatePlaceholder());
        OnPropertyChanged(nameof(HasRecentFiles));
    }

    private void OpenRecentFile(object? parameter)
    {
        // The command parameter must be a non-blank path string; anything else is ignored.
        if (parameter is not string path || string.IsNullOrWhiteSpace(path))
            return;
        // A vanished file is reported, then dropped from the stored list and the menu.
        if (!File.Exists(path))
        {
            _dialogService.ShowError($"Filen finns inte längre:\n{path}", "Öppna senaste");
            RemoveFromRecentList(path);
            return;
        }

        // Picking the document that is already open does nothing, not even a save prompt.
        if (IsSameDocumentPath(path))
            return;

        if (!ConfirmReplaceDocumentWithOptionalSave("Öppna senaste"))
            return;

        try
        {
            LoadFromFile(path, false);
        }
        catch (Exception ex)
        {
            _dialogService.ShowError(ex.Message, "Öppna senaste");
        }
    }

    /// <summary>
    /// Removes every case-insensitive match of path. If the stored list cannot be read, the file is
    /// left unchanged and the menu is refreshed from disk.
    /// </summary>
    private void RemoveFromRecentList(string path)
    {
        RunWithMruStoreLock(() =>
        {
            var list = ReadRecentMruLines();
            if (list == null)
                return;
            list.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            try
            {
                WriteAllLinesWithWriteThrough(RecentMruPath, list);
            }
            catch
            {
                /* ignore */
            }
        });
        RefreshRecentFilesMenu();
    }

    /// <summary>
    /// Notifies bindings for plan-wide properties after the plan object is replaced, then refreshes
    /// the vagn template list and command availability.
    /// </summary>
    private void OnPlanShellChanged()
    {
        OnPropertyChanged(nameof(YearRange));
        OnPropertyChanged(nameof(HasPlan));
        OnPropertyChanged(nameof(PlanDisplayName));
        NotifyActiveScenarioDisplayChanged();
        OnPropertyChanged(nameof(IsVagnOrderAlphabetical));
        OnPropertyChanged(nameof(IsVagnOrderGroupByPrimarEtikett));
        OnPropertyChanged(nameof(VagnGruppfargAktiv));
        RefreshVagnTemplateList();
        CommandManager.InvalidateRequerySuggested();
    }

    private void NotifyActiveScenarioDisplayChanged()
    {
        OnPropertyChanged(nameof(ActiveScenarioDisplayName));
        OnPropertyChanged(nameof(ShowActiveScenarioInHeader));
    }

    /// <summary>
    /// Selects the first sheet under the first tree node. With no nodes or no children, the current
    /// selection is left as it is.
    /// </summary>
    private void SelectFirstSheet()
    {
        if (TreeNodes.Count > 0 && TreeNodes[0].Children.Count > 0)
        {
            var first = TreeNodes[0].Children[0];
            first.IsSelected = true;
            SelectedSheet = first.Sheet;
        }
    }
}
