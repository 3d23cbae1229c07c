/*
 * Runs either as a one-shot command or as the single interactive assistant. With exactly four
 * arguments starting with "--folha", it builds a sheet from the source file and format and writes
 * it out. Otherwise it holds a named mutex so only one instance runs, sets up logging, and opens
 * the main window.
 */
using System.IO;
using System.Threading;
using System.Windows;
using Cabine.Core.Infra;

namespace Cabine.Assistente;

public partial class App : Application
{
    private Mutex? _unico;

    protected override void OnStartup(StartupEventArgs e)
    {
        // --folha ORIGEM ARTE SAIDA: o mesmo programa monta a folha de papel e sai.
        if (e.Args.Length == 4 && e.Args[0] == "--folha")
        {
            // A null format means the name was not recognized: nothing is written and the exit
            // code is 2.
            var formato = FolhaImpressao.Formato(e.Args[2]);
            if (formato.HasValue) File.WriteAllBytes(e.Args[3], FolhaImpressao.Montar(File.ReadAllBytes(e.Args[1]), formato.Value));
            Shutdown(formato.HasValue ? 0 : 2);
            return;
        }

        // The field keeps the mutex owned until OnExit disposes it; a second copy gets dono false
        // and exits.
        _unico = new Mutex(true, "ZenraRaImpressao", out bool dono);
        if (!dono)
        {
            MessageBox.Show("O assistente de impressão do IxtaLia já está aberto neste computador.",
                "IxtaLia", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        Log.Configurar(Path.Combine(ConfigAssistente.Pasta, "Registros"));
        DispatcherUnhandledException += (_, ev) =>
        {
            Log.Erro("Erro inesperado no assistente.", ev.Exception);
            // Marking it handled logs the error but keeps the assistant running.
            ev.Handled = true;
        };
        base.OnStartup(e);
        new JanelaAssistente().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _unico?.Dispose();
        base.OnExit(e);
    }
}
