#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using EnvDTE80;
using Microsoft.VisualStudio.Text.Editor;
using SqlAssistant.Core.Settings;

namespace SqlAssistant.SSMS.Editor
{
    internal static class TabSessionManager
    {
        private static readonly object Sync = new object();
        private static readonly List<(IWpfTextView View, Func<string?> GetFilePath)> OpenViews = new();
        private static bool _isShuttingDown;
        private static bool _restoredOnce;

        public static int LastSavedTabCount { get; private set; }
        public static DateTime? LastSavedAt { get; private set; }
        public static string? LastSaveError { get; private set; }
        public static event Action? SessionStatusChanged;

        [DataContract]
        private sealed class SavedTabEntry
        {
            [DataMember] public string? FilePath { get; set; }
            [DataMember] public string SqlText { get; set; } = string.Empty;
        }

        [DataContract]
        private sealed class SavedSession
        {
            [DataMember] public List<SavedTabEntry> Tabs { get; set; } = new();
        }

        private static string SessionFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SqlAssistant",
            "last_session.json");

        private static string TempTabsDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SqlAssistant",
            "SessionTabs");

        public static void RegisterView(IWpfTextView view, Func<string?> getFilePath)
        {
            lock (Sync)
            {
                // The same view is registered only once. It is compared by reference, so the first
                // getFilePath stays.
                if (OpenViews.Any(v => ReferenceEquals(v.View, view)))
                    return;

                OpenViews.Add((view, getFilePath));
            }
        }

        public static void UnregisterView(IWpfTextView view)
        {
            // Podczas wyłączania SSMS ignorujemy te wywołania, żeby nie nadpisać zapisu pustą listą.
            if (_isShuttingDown) return;

            lock (Sync)
            {
                OpenViews.RemoveAll(v => ReferenceEquals(v.View, view));
            }
        }

        /// <param name="allowResumeIfCanceled">
        /// false: host definitywnie się zamyka — flaga zostaje. true: zamknięcie może zostać
        /// anulowane — flagę zdejmujemy, gdy dispatcher stanie się bezczynny.
        /// </param>
        public static void MarkShuttingDown(bool allowResumeIfCanceled = false)
        {
            // Najpierw zapisz bieżące taby.
            // Dopiero potem włączamy guard zapisu pustej listy.
            SaveCurrentSession();

            // The guard is raised only after the save, because SaveCurrentSession returns at once
            // while it is set. Once set, UnregisterView stops emptying OpenViews while the host
            // tears views down.
            _isShuttingDown = true;

            // If the close is canceled, the flag is cleared at ApplicationIdle priority, after
            // pending close work, so saving and unregistering resume. With no WPF Application it
            // stays set.
            if (allowResumeIfCanceled)
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    dispatcher.BeginInvoke(
                        new Action(() => _isShuttingDown = false),
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }
        }

        public static void SaveCurrentSession()
        {
            if (_isShuttingDown) return;

            // Zapisujemy sesję dopiero po przywróceniu poprzedniej — zamknięcie SSMS przed
            // restorem nadpisałoby dobrą sesję pustymi zakładkami.
            if (SettingsStore.Current.RestoreLastTabsOnStartup && !_restoredOnce)
                return;

            try
            {
                var session = new SavedSession();

                // Pod lockiem tylko kopia listy.
                List<(IWpfTextView View, Func<string?> GetFilePath)> viewsSnapshot;
                // The list is copied under the lock so the reads of view text and file checks
                // below run without holding Sync.
                lock (Sync) { viewsSnapshot = OpenViews.ToList(); }

                var tempRoot = Path.GetFullPath(Path.GetTempPath());

                foreach (var (view, getFilePath) in viewsSnapshot)
                {
                    // Closed views and read-only views, where user input is prohibited, are
                    // skipped. Such read-only views are not saved as tabs.
                    if (view.IsClosed || view.Options.GetOptionValue(DefaultTextViewOptions.ViewProhibitUserInputId))
                        continue;

                    var sqlText = view.TextSnapshot.GetText();
                    var filePath = getFilePath();
                    var isSqlBuffer = ((view.TextBuffer.ContentType?.TypeName) ?? string.Empty)
                        .IndexOf("SQL", StringComparison.OrdinalIgnoreCase) >= 0;

                    // A view with no file path is kept only when its content type name contains
                    // "SQL". Other unnamed buffers are not query tabs.
                    if (string.IsNullOrWhiteSpace(filePath) && !isSqlBuffer)
                        continue;

                    // Pomijamy output z zakładek Messages — nie chcemy ich
                    // restorować jako kolejnych zakładek.
                    if (IsLikelyMessagesOutput(sqlText))
                        continue;

                    // Tabs backed by a file in the temp folder, or by a name starting with "~vs",
                    // are not kept as paths. They fall through to the text branch, so their
                    // content is saved instead of a path that may be gone next start.
                    var fileIsTemp = !string.IsNullOrWhiteSpace(filePath) &&
                                     (Path.GetFullPath(filePath).StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) ||
                                      Path.GetFileName(filePath).StartsWith("~vs", StringComparison.OrdinalIgnoreCase));

                    // Files written by RestoreLastSession into TempTabsDir are also saved as text.
                    // Saving them as paths would point at files that the next restore deletes
                    // before opening.
                    var fileIsRestoredTab = !string.IsNullOrWhiteSpace(filePath) &&
                                            filePath.StartsWith(TempTabsDir, StringComparison.OrdinalIgnoreCase);
                    var hasRealFile = !fileIsTemp && !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath) && !fileIsRestoredTab;

                    // A tab is stored either as a path with empty text, or as text with a null
                    // path, never both. Empty unsaved tabs are dropped.
                    if (!hasRealFile && string.IsNullOrWhiteSpace(sqlText))
                        continue;

                    session.Tabs.Add(new SavedTabEntry
                    {
                        FilePath = hasRealFile ? filePath : null,
                        SqlText = hasRealFile ? string.Empty : sqlText
                    });
                }

                // Nie nadpisuj ostatniej znanej dobrej sesji pustą listą,
                // gdy migawka widoków chwilowo pusta w późnej fazie shutdown.
                if (session.Tabs.Count == 0 && LastSavedTabCount > 0)
                    return;

                var dir = Path.GetDirectoryName(SessionFilePath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var serializer = new DataContractJsonSerializer(typeof(SavedSession));
                using var ms = new MemoryStream();
                serializer.WriteObject(ms, session);
                // The JSON is written in one call. If it throws, the previous file may be partly
                // overwritten, and only LastSaveError records it.
                File.WriteAllText(SessionFilePath, Encoding.UTF8.GetString(ms.ToArray()), Encoding.UTF8);
                LastSavedTabCount = session.Tabs.Count;
                LastSavedAt = DateTime.Now;
                LastSaveError = null;
                SessionStatusChanged?.Invoke();
            }
            catch (Exception ex)
            {
                // Nie przerywamy shutdownu, ale zapamiętujemy błąd zapisu.
                LastSaveError = ex.Message;
                SessionStatusChanged?.Invoke();
            }
        }

        // Wykrywa tekst, który wygląda na komunikaty z zakładki Messages, a nie na zapytanie.
        private static bool IsLikelyMessagesOutput(string? sql)
        {
            // Blank text counts as messages output, so callers drop it either way.
            if (string.IsNullOrWhiteSpace(sql)) return true;

            var trimmed = sql.TrimStart();
            // Text is treated as messages only when it has "Completion time:" and one of the
            // status phrases. A query that merely contains "rows affected)" is still kept.
            if (trimmed.IndexOf("Completion time:", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            return trimmed.IndexOf("rows affected)", StringComparison.OrdinalIgnoreCase) >= 0
                   || trimmed.IndexOf("row affected)", StringComparison.OrdinalIgnoreCase) >= 0
                   || trimmed.IndexOf("Commands completed successfully", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Cheap check: is there a session file with tabs that has not been restored yet?
        /// </summary>
        public static bool HasPendingRestore()
        {
            // A missing file, or one with no saved tab, marks the restore as done, as
            // RestoreLastSession does, so it and this check stop looking and saving resumes. A
            // read error returns false without setting the flag, so a later call can try again.
            if (_restoredOnce) return false;

            try
            {
                if (!File.Exists(SessionFilePath))
                {
                    _restoredOnce = true;
                    return false;
                }

                var json = File.ReadAllText(SessionFilePath, Encoding.UTF8);
                // This is a plain text match on the serializer's compact output, "Tabs":[{, which
                // appears only when at least one tab was saved. It avoids a full deserialize.
                _restoredOnce = string.IsNullOrWhiteSpace(json) || !json.Contains("\"Tabs\":[{");
                return !_restoredOnce;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Przywraca jednorazowo zakładki z poprzedniej sesji. Musi zostać wywołane
        /// z UI thread.
        /// </summary>
        public static void RestoreLastSession(DTE2? dte = null)
        {
            if (_restoredOnce) return;

            // Odroczymy flagę _restoredOnce dopóki faktycznie nie odtworzymy sesji.
            // Jeżeli restore nie może wystąpić w tej próbie (brak połączenia SQL,
            // brak DTE), pozwalamy na ponowienie przy kolejnych wywołaniach.

            try
            {
                // With no active SQL connection the restore is deferred rather than marked done,
                // so reopened queries get a connection.
                var serverName = SsmsHostAdapter.TryGetActiveConnectionInfo().ServerName;
                if (string.IsNullOrWhiteSpace(serverName))
                    return;

                if (!File.Exists(SessionFilePath))
                {
                    _restoredOnce = true;
                    return;
                }

                var json = File.ReadAllText(SessionFilePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    _restoredOnce = true;
                    return;
                }

                var serializer = new DataContractJsonSerializer(typeof(SavedSession));
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                if (serializer.ReadObject(ms) is not SavedSession session || session.Tabs.Count == 0)
                {
                    _restoredOnce = true;
                    return;
                }

                dte ??= GetDte();
                if (dte is null)
                    return;

                // The flag is set only once a connection, a non-empty session and a DTE are all
                // available. Any earlier return without it lets a later call retry.
                _restoredOnce = true;
                Directory.CreateDirectory(TempTabsDir);

                // Leftover Restored_*.sql files from the previous restore are removed first, so
                // numbering restarts at 1 without colliding. A file still locked is skipped and
                // later overwritten.
                foreach (var file in Directory.GetFiles(TempTabsDir, "Restored_*.sql"))
                {
                    try { File.Delete(file); } catch { }
                }

                var sequence = 1;
                foreach (var tab in session.Tabs)
                {
                    try
                    {
                        // A saved path that no longer exists, and has no text because paths are
                        // saved with empty text, is skipped by the next check.
                        if (!string.IsNullOrWhiteSpace(tab.FilePath) && File.Exists(tab.FilePath!))
                        {
                            dte.ItemOperations.OpenFile(tab.FilePath!, EnvDTE.Constants.vsViewKindPrimary);
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(tab.SqlText) || IsLikelyMessagesOutput(tab.SqlText))
                            continue;

                        // For example, three text tabs become Restored_1.sql, Restored_2.sql and
                        // Restored_3.sql. A failing tab still consumes its number if the failure
                        // happens after the increment.
                        var fileName = Path.Combine(TempTabsDir, $"Restored_{sequence++}.sql");
                        File.WriteAllText(fileName, tab.SqlText, Encoding.UTF8);
                        dte.ItemOperations.OpenFile(fileName, EnvDTE.Constants.vsViewKindPrimary);
                    }
                    catch
                    {
                        // Pomijamy pojedyncze błędne taby; restore nie powinien blokować startu.
                    }
                }
            }
            catch (SerializationException)
            {
                // A corrupt or partly written session file never becomes readable, so the restore
                // is marked done like an empty one, and saving resumes and replaces the file.
                _restoredOnce = true;
            }
            catch
            {
                // Brak restore nie jest krytyczny dla startu SSMS.
            }
        }

        private static DTE2? GetDte()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The DTE is found through reflection on the first loaded assembly that defines
                // this type. If that assembly lacks the static property, the result is null
                // without checking other assemblies.
                var serviceCacheType = asm.GetType("Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache", throwOnError: false);
                if (serviceCacheType is null)
                    continue;

                var prop = serviceCacheType.GetProperty("ExtensibilityModel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                return prop?.GetValue(null) as DTE2;
            }

            return null;
        }
    }
}
