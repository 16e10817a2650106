using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using TaldeBex.Services;
using TaldeBex.UI;
using TaldeBex.UI.Tools;

namespace TaldeBex
{
    public partial class App : System.Windows.Application
    {
        private const string InstanceMutexName = "AuraDrop.SingleInstance";
        private const string ShowEventName = "AuraDrop.ShowMainWindow";

        private Mutex? _instanceMutex;
        private EventWaitHandle? _showEvent;

        protected override void OnStartup(StartupEventArgs e)
        {
            // ── CLI: ativação de licença sem GUI ─────────────────────────────────
            // AuraDrop.exe --activate @licenca.txt [--company X --ledger Y]
            // AuraDrop.exe --activate BASE64...
            if (e.Args.Length >= 2 && e.Args[0].Equals("--activate", System.StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string token = e.Args[1];
                    // "@path" reads the token from a file. Surrounding quotes on the path and
                    // whitespace around the file contents are stripped, so "@\"C:\\a b.txt\""
                    // reads C:\a b.txt.
                    if (token.StartsWith('@'))
                        token = File.ReadAllText(token[1..].Trim('"')).Trim();
                    string?   cmp = ReadCliFlag(e.Args, "--company");
                    string?   led = ReadCliFlag(e.Args, "--ledger");
                    // This blocks on the async call. There is no window yet, and the process exits
                    // right after printing the result.
                    var (ok, msg, state) = Services.LicenseManager.Instance
                        .ActivateLicenseAsync(token, cmp, led)
                        .GetAwaiter().GetResult();
                    Console.WriteLine(ok
                        ? $"OK: {msg} | Plano: {Services.LicenseManager.GetTierDisplayName(state.Tier)} | HWID: {state.HardwareId}"
                        : "ERRO: " + msg);
                    // Exit code 0 means activated, 1 means rejected, and 2 means an exception such
                    // as an unreadable token file.
                    Environment.Exit(ok ? 0 : 1);
                }
                catch (Exception ex) { Console.WriteLine("ERRO: " + ex.Message); Environment.Exit(2); }
                return;
            }

            // ── Windows "Aplicativos e recursos" → Desinstalar ──────────────────
            // Chama o .exe instalado com --uninstall.
            bool uninstallMode = e.Args.Length > 0
                && e.Args[0].Equals("--uninstall", System.StringComparison.OrdinalIgnoreCase);
            bool silentArg = e.Args.Any(x => x.Equals("--silent", System.StringComparison.OrdinalIgnoreCase));
            // --silent bypasses the setup window so that "--install --silent" reaches the direct
            // Install call below. A setup-named exe started with no arguments outside the install
            // directory opens the setup window as well.
            if (!uninstallMode && !silentArg
                && (e.Args.Any(x => x.Equals("--setup", System.StringComparison.OrdinalIgnoreCase)
                                 || x.Equals("--install", System.StringComparison.OrdinalIgnoreCase))
                    || (e.Args.Length == 0 && InstallService.IsSetupFileName(Environment.ProcessPath)
                                           && !InstallService.IsRunningFromInstallDir)))
            {
                // Setup de instalação: o próprio .exe desempacota e instala.
                // Disparado por: --setup, --install (atalho fantasma do .lnk), ou por um arquivo
                // renomeado que, ao ser executado, detecta que não está no diretório de instalação.
                base.OnStartup(e);
                var setup = new InstallerWindow(false);
                setup.ShowDialog();
                // Exit code 0 is returned only when the outcome is the enum's default value; any
                // other outcome returns 1.
                Environment.Exit(setup.Outcome == default(InstallerOutcome) ? 0 : 1);
                return;
            }

            if (e.Args.Length > 0)
            {
                if (e.Args[0].Equals("--install", System.StringComparison.OrdinalIgnoreCase)
                    || e.Args[0].Equals("--uninstall", System.StringComparison.OrdinalIgnoreCase))
                {
                    bool silent = e.Args.Any(a => a.Equals("--silent", System.StringComparison.OrdinalIgnoreCase));
                    bool doInstall = e.Args[0].Equals("--install", System.StringComparison.OrdinalIgnoreCase);

                    if (!doInstall && !silent)
                    {
                        // Chamado pelo "Aplicativos e recursos" do Windows: confirma (silent pula)
                        var confirm = System.Windows.MessageBox.Show(
                            "Remover o Órbita Docs deste computador?\n\n" +
                            "Sua licença e suas configurações são mantidas.",
                            "Órbita Docs — Desinstalar",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Warning);
                        if (confirm != System.Windows.MessageBoxResult.Yes)
                        { Environment.Exit(0); return; }
                    }

                    var r = doInstall
                        ? TaldeBex.Services.InstallService.Install(null, true, true, false)
                        : TaldeBex.Services.InstallService.Uninstall(false);

                    if (!silent)
                    {
                        System.Windows.MessageBox.Show(
                            r.Message,
                            doInstall ? "Órbita Docs — Instalação" : "Órbita Docs — Desinstalar",
                            System.Windows.MessageBoxButton.OK,
                            r.Success ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
                    }
                    // Reabertura (invocada na primeira vez pelo mini-instalador do wrapper)
                    if (doInstall && r.Success && r.InstalledExe != null)
                    {
                        try
                        {
                            // Runs on a best-effort basis. A failed relaunch is ignored and does
                            // not change the exit code.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(r.InstalledExe)
                            {
                                UseShellExecute = false,
                                WorkingDirectory = Path.GetDirectoryName(r.InstalledExe)!
                            });
                        }
                        catch { }
                    }
                    Environment.Exit(r.Success ? 0 : 1);
                    return;
                }
            }

            // ── CLI: gerar ícone multi-tamanho e sair (usado por GENERATE_ICON.bat) ──
            if (e.Args.Length > 0 && e.Args[0].Equals("--generate-icon", System.StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // With no path argument, the icon is written next to the executable.
                    string outPath = e.Args.Length > 1 ? e.Args[1] : System.IO.Path.Combine(AppContext.BaseDirectory, "AuraDrop.ico");
                    BrandAssets.WriteMultiSizeIco(outPath);
                    Environment.Exit(0);
                }
                catch { Environment.Exit(1); }
                return;
            }

            // Passing true tries to take ownership at creation; createdNew is false when another
            // process already holds the name, and in that case this process does not own the
            // mutex.
            _instanceMutex = new Mutex(true, InstanceMutexName, out bool createdNew);
            // Após atualização, o .exe novo pode iniciar ANTES do antigo liberar o mutex.
            // Em vez de abrir outra janela, espera brevemente.
            bool afterUpdate = e.Args.Any(a => a.Equals("--after-update", System.StringComparison.OrdinalIgnoreCase));
            if (!createdNew && afterUpdate)
            {
                try
                {
                    // WaitOne turns this process into the owner once the old instance releases the
                    // mutex or exits. After 20 seconds it gives up and falls through to the
                    // second-instance path.
                    createdNew = _instanceMutex.WaitOne(TimeSpan.FromSeconds(20));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means the previous holder exited without releasing it,
                    // and ownership passes to this thread, so it counts as acquired.
                    createdNew = true;
                }
            }

            if (!createdNew)
            {
                try
                {
                    // This only works if the first instance has already created the event. When it
                    // has not, the exception is swallowed and this copy exits without activating
                    // anything.
                    using var activate = EventWaitHandle.OpenExisting(ShowEventName);
                    activate.Set();
                }
                catch
                {
                }

                Shutdown();
                return;
            }

            base.OnStartup(e);

            UpdateService.CleanupAfterUpdate();

            // Build standalone: aplica update verificado já baixado antes de abrir.
            if (!afterUpdate && UpdateService.IsSelfUpdatableBuild)
            {
                var verified = UpdateService.Instance.TryGetVerifiedPendingUpdate();
                if (verified != null)
                {
                    var relaunchError = UpdateService.Instance.InstallAndRelaunch(verified);
                    if (relaunchError == null)
                    {
                        // Encerra o startup aqui.
                        ReleaseInstanceMutex();
                        Shutdown();
                        return;
                    }
                }
            }

            // Executável "solto" (ex.: copiado da pasta de compilação/Debug): oferece instalar.
            if (!afterUpdate
                && UpdateService.IsSelfUpdatableBuild
                && !e.Args.Any(x => x.Equals("--tray", System.StringComparison.OrdinalIgnoreCase))
                && InstallService.ShouldOfferInstall())
            {
                // Only an Installed outcome ends this process. The Never and Skip answers are
                // recorded and startup continues.
                if (OfferInstall())
                {
                    ReleaseInstanceMutex();
                    Shutdown();
                    return;
                }
            }

            var settings = SettingsStore.Load();
            ConversionManager.Instance.Settings = settings;

            // Pré-aquece script/DLL/Chromium (e a CLI .NET em background na 1ª inicialização)
            // para que a primeira conversão não pague o arranque frio da cadeia em Node/.NET.
            TaldeBex.Services.ConversionManager.WarmupCachesInBackground();

            // Ao abrir, tenta renovar a licença se a cache estiver perto de expirar.
            TaldeBex.Services.LicenseManager.Instance.ScheduleLeaseRenewalCheck();

            bool startHidden = e.Args.Any(a => a.Equals("--tray", System.StringComparison.OrdinalIgnoreCase));

            var main = new MainWindow();
            MainWindow = main;
            if (startHidden)
                main.StartHidden();
            else
                main.Show();

            // This is an auto-reset event, so each Set from a second instance wakes the loop
            // exactly once. The event is created after the main window exists, so a signal can
            // always reach a window.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            var thread = new Thread(() =>
            {
                // The loop runs on a background thread, so it never keeps the process alive.
                // Window work must be marshalled to the UI thread through the Dispatcher.
                while (_showEvent.WaitOne())
                {
                    Dispatcher.BeginInvoke(() => main.BringToFront());
                }
            })
            {
                IsBackground = true
            };
            thread.Start();

            UpdateService.Instance.UpdateReady += update =>
                Dispatcher.BeginInvoke(() => OnUpdateReady(update));
            UpdateService.Instance.StartBackgroundChecks();
        }

        /// <summary>
        /// Oferece instalar ao rodar um .exe solto. Retorna true se a instalação começou
        /// e o app deve encerrar (o instalador relança a cópia instalada).
        /// </summary>
        private bool OfferInstall()
        {
            var window = new InstallerWindow(true);
            // The offer is the only window yet: closing it must not end the app.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            window.ShowDialog();
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            switch (window.Outcome)
            {
                case InstallerOutcome.Installed:
                    return true;                       // processo instalado assume
                case InstallerOutcome.Never:
                    InstallService.RecordPromptAnswer(true);
                    return false;
                default:                               // Skip (Fechar)
                    InstallService.RecordPromptAnswer(false);
                    return false;
            }
        }

        /// <summary>
        /// Um app novo foi baixado em segundo plano: pergunta se reinicia agora.
        /// </summary>
        private void OnUpdateReady(PendingUpdate update)
        {
            // When the window is hidden in the tray, or there is no window yet, the prompt is
            // skipped. The pending update is picked up at the next launch by the check in
            // OnStartup.
            if (MainWindow is not { IsVisible: true })
                return;

            string notes = string.IsNullOrWhiteSpace(update.Notes)
                ? ""
                : "\n\nNovidades:\n" + update.Notes;

            var answer = System.Windows.MessageBox.Show(
                MainWindow,
                $"Uma nova versão do Órbita Docs ({update.Version}) foi baixada e verificada.{notes}\n\n" +
                "Reiniciar agora para atualizar?\n" +
                "(Se escolher \"Não\", a atualização é instalada na próxima vez que você abrir o Órbita Docs.)",
                "Órbita Docs — Atualização disponível",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information);

            if (answer != System.Windows.MessageBoxResult.Yes)
                return;

            var relaunchError = UpdateService.Instance.InstallAndRelaunch(update);
            if (relaunchError != null)
            {
                System.Windows.MessageBox.Show(
                    MainWindow,
                    relaunchError,
                    "Órbita Docs — Atualização",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The mutex is released before Shutdown so the relaunched process can take it promptly
            // and does not need its 20-second wait.
            ReleaseInstanceMutex();
            Shutdown();
        }

        /// <summary>
        /// ReleaseMutex throws when this thread does not own the mutex, and that is ignored. The
        /// handle is then disposed and nulled so OnExit does not dispose it a second time.
        /// </summary>
        private void ReleaseInstanceMutex()
        {
            try
            {
                _instanceMutex?.ReleaseMutex();
            }
            catch
            {
            }

            _instanceMutex?.Dispose();
            _instanceMutex = null;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _instanceMutex?.Dispose();
            base.OnExit(e);

            // Garante encerramento mesmo se algum ProcessRunner/TaskService
            // tiver ficado bloqueado (ex.: child process preso em modo leitura
            // de stdin de console). Qualquer thread background preso aqui é
            // matado após 4s.
            var killer = new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(4000);
                System.Environment.Exit(0);
            })
            { IsBackground = true };
            killer.Start();
        }

        /// <summary>
        /// Lê um flag de CLI no formato "--key valor" (case-insensitive).
        /// Retorna null se a chave não for encontrada.
        /// </summary>
        private static string? ReadCliFlag(string[] args, string flagName)
        {
            // The loop stops one short of the end, so a flag in the last position has no value and
            // yields null. For example, {"--company"} returns null.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i].Equals(flagName, System.StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            return null;
        }
    }
}
