/*
 * Checks the global Log. Lines go to a dated file in the configured folder, errors also reach the
 * ErroRegistrado event, old files are removed, and a folder that cannot be created is not adopted.
 * The folder and the event are shared state, so the test runs in a collection without parallel
 * tests and restores both in finally.
 */
using Cabine.Core.Infra;

namespace Cabine.Tests.Infra;

/// <summary>O log é global: estes testes rodam sozinhos, sem os outros em paralelo.</summary>
[CollectionDefinition(nameof(LogTests), DisableParallelization = true)]
public class ColecaoLog;

[Collection(nameof(LogTests))]
public class LogTests
{
    [Fact]
    public void LinhasVaoParaAPastaConfiguradaEOsAntigosSaem()
    {
        var anterior = Log.Pasta;
        using var pasta = new PastaTemporaria();
        var erros = new List<string>();
        // The handler is kept in a variable so the same delegate can be removed in finally.
        Action<string, Exception?> ouvir = (mensagem, _) => erros.Add(mensagem);
        try
        {
            Log.Configurar(pasta.Caminho);
            Log.ErroRegistrado += ouvir;
            Log.Info("olá");
            Log.Erro("falhou", new InvalidOperationException("detalhe"));

            var arquivos = Directory.GetFiles(pasta.Caminho, "cabine_*.log");
            var texto = string.Concat(arquivos.Select(File.ReadAllText));
            // A line holds the local time with milliseconds, a bracketed right-aligned thread
            // number, a level padded to five characters, and the text.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[ *\d+\] INFO  olá\r?\n", texto);
            // The exception follows the message on the next line, type name first.
            Assert.Contains("ERRO  falhou" + Environment.NewLine + "System.InvalidOperationException: detalhe", texto);
            Assert.Equal(["falhou"], erros);

            var velho = pasta["cabine_2020-01-01.log"];
            File.WriteAllText(velho, "");
            // Dated 91 days back, the file is old enough for LimparAntigos to remove, while
            // today's file stays.
            File.SetLastWriteTime(velho, DateTime.Now.AddDays(-91));
            Log.LimparAntigos();
            Assert.Equal(arquivos, Directory.GetFiles(pasta.Caminho, "cabine_*.log"));

            // Uma pasta que não se cria não vira destino.
            Log.Configurar(Path.Combine(arquivos[0], "sub"));
            Assert.Equal(pasta.Caminho, Log.Pasta);
        }
        finally
        {
            Log.ErroRegistrado -= ouvir;
            Log.Configurar(anterior);
        }
    }
}
