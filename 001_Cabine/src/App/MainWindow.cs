/*
 * Holds one internal string constant, "Teste ", shared across the assembly.
 */
namespace Cabine.App;

internal static class MainWindow
{
    internal const string PrefixoTrabalhoTeste = "Teste ";
}
