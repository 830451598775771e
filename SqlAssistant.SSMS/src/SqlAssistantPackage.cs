/*
 * Wires a database query tool's extension package into the host: it registers five results-grid
 * commands and starts background timers that hook results grids, save the open-tab session and
 * restore the last session. Initialization runs on the main thread, so the menu service, the WPF
 * application and the timers' dispatcher are all used from the UI thread. Shutdown is reported to
 * TabSessionManager from three places: the main window's Closing event, Application.Exit and
 * Dispose. The _closingHooked flag is shared by init and the save and restore timer ticks, so the
 * Closing handler is attached at most once.
 */
#nullable enable

using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SqlAssistant.SSMS.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace SqlAssistant.SSMS
{
    /// <summary>
    /// Autoloads in the background both when a solution exists and when none does, so the package
    /// loads at startup either way.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad(UIContextGuids80.NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [Guid(PackageGuidString)]
    public sealed class SqlAssistantPackage : AsyncPackage
    {
        public const string PackageGuidString = "c5e4b2a1-7d3f-4e9a-8b12-9876543210fe";

        /// <summary>
        /// Each ID pairs with CommandSetGuid to form the CommandID that the menu resource uses to
        /// bind a button to its handler.
        /// </summary>
        private const int CmdIdCopyAsInClause = 0x0100;
        private const int CmdIdCopyAsWhereInClause = 0x0101;
        private const int CmdIdCopyAsInsert = 0x0102;
        private const int CmdIdExportCsv = 0x0103;
        private const int CmdIdExportExcel = 0x0104;

        private static readonly Guid CommandSetGuid = new Guid("d7a3e4c1-2b5f-489a-9c11-1234567890ab");

        private System.Windows.Threading.DispatcherTimer? _gridHookTimer;
        private System.Windows.Threading.DispatcherTimer? _sessionSaveTimer;
        private System.Windows.Threading.DispatcherTimer? _sessionRestoreTimer;
        private bool _closingHooked;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData>? progress)
        {
            // DispatcherTimer binds to the current thread's dispatcher, so the timers below run
            // their ticks on the UI thread only because of this switch.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // If the service is missing or of another type, no commands are added, but the hooks
            // and timers below still start.
            if (await GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                AddGridCommand(commandService, CmdIdCopyAsInClause, SsmsHostAdapter.CopySelectedAsIn);
                AddGridCommand(commandService, CmdIdCopyAsWhereInClause, SsmsHostAdapter.CopySelectedAsWhereIn);
                AddGridCommand(commandService, CmdIdCopyAsInsert, SsmsHostAdapter.ScriptGridAsInsert);
                AddGridCommand(commandService, CmdIdExportCsv, SsmsHostAdapter.ExportGridToCsv);
                AddGridCommand(commandService, CmdIdExportExcel, SsmsHostAdapter.ExportGridToExcel);
            }

            // Attach to existing + future results grids.
            SsmsHostAdapter.AttachResultsGridHooks();
            // Results grids opened after load have no hooks yet, so attaching is retried every 2
            // seconds for the package's lifetime.
            _gridHookTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _gridHookTimer.Tick += (_, _) => SsmsHostAdapter.AttachResultsGridHooks();
            _gridHookTimer.Start();

            _sessionSaveTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // MainWindow may still be null at init, so each save tick also retries attaching the
            // Closing handler.
            _sessionSaveTimer.Tick += (_, _) =>
            {
                HookMainWindowClosing();
                TabSessionManager.SaveCurrentSession();
            };
            _sessionSaveTimer.Start();

            HookMainWindowClosing();

            if (System.Windows.Application.Current != null)
            {
                // Passes false, where the main window's Closing handler passes true.
                System.Windows.Application.Current.Exit += (_, _) => TabSessionManager.MarkShuttingDown(false);
            }

            if (Core.Settings.SettingsStore.Current.RestoreLastTabsOnStartup
                && TabSessionManager.HasPendingRestore())
            {
                _sessionRestoreTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromSeconds(1.5)
                };
                // Restore is retried every 1.5 seconds until nothing is pending. If a restore
                // never clears, the timer runs until Dispose.
                _sessionRestoreTimer.Tick += (_, _) =>
                {
                    HookMainWindowClosing();
                    TabSessionManager.RestoreLastSession(null);
                    if (!TabSessionManager.HasPendingRestore())
                    {
                        _sessionRestoreTimer!.Stop();
                    }
                };
                _sessionRestoreTimer.Start();
            }
        }

        private void HookMainWindowClosing()
        {
            if (_closingHooked)
            {
                return;
            }

            // Returns without setting the flag, so a later timer tick can attach once the window
            // exists.
            if (System.Windows.Application.Current?.MainWindow is not { } mainWindow)
            {
                return;
            }

            mainWindow.Closing += (_, _) => TabSessionManager.MarkShuttingDown(true);
            _closingHooked = true;
        }

        private static void AddGridCommand(OleMenuCommandService commandService, int commandId, Action handler)
        {
            var id = new CommandID(CommandSetGuid, commandId);
            // Adapts the parameterless handler to the command's event signature by ignoring sender
            // and arguments.
            var command = new OleMenuCommand((_, _) => handler(), id);
            commandService.AddCommand(command);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopping the timers keeps any tick from calling into the hooks or session code
                // after the package is disposed.
                TabSessionManager.MarkShuttingDown(false);
                _gridHookTimer?.Stop();
                _gridHookTimer = null;
                _sessionSaveTimer?.Stop();
                _sessionSaveTimer = null;
                _sessionRestoreTimer?.Stop();
                _sessionRestoreTimer = null;
            }

            base.Dispose(disposing);
        }
    }
}
