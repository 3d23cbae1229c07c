/*
 * Checks that FilaErros keeps errors in a JSON file and merges repeats of the same message into
 * one entry with a count. It also checks that Enviados removes only what Proximos handed out.
 */
using Cabine.Core.Infra;

namespace Cabine.Tests.Infra;

public class FilaErrosTests
{
    [Fact]
    public void RepeticoesSomamAPartirDeUmEFicamNoArquivo()
    {
        using var pasta = new PastaTemporaria();
        var fila = new FilaErros(pasta["erros.json"]);
        var quando = new DateTime(2026, 1, 1, 8, 0, 0);

        fila.Registrar("Impressora: sem papel em C:\\Users\\ana\\x", null, quando: quando);
        fila.Registrar("Impressora: sem papel em C:\\Users\\ana\\x", null, quando: quando.AddMinutes(1));
        fila.Registrar("Outro erro", new InvalidOperationException("x"));

        // A second instance on the same file sees both entries, so the queue outlives the object
        // that wrote it.
        var lida = new FilaErros(pasta["erros.json"]);
        Assert.Equal(2, lida.Pendentes);
        var primeiro = lida.Proximos(10)[0];
        // Identical messages merge into one entry that counts 2, keeps the later time and takes
        // its origin from the text before the colon.
        Assert.Equal((2, "Impressora", quando.AddMinutes(1).ToString("o")), (primeiro.Vezes, primeiro.Origem, primeiro.Quando));
        // The user's folder name is removed from the stored message.
        Assert.DoesNotContain("ana", primeiro.Mensagem);
        Assert.Equal(1, lida.Proximos(10)[1].Vezes);

        // Enviados tira só o que foi mandado.
        var enviados = lida.Proximos(1);
        // This repeat arrives after Proximos handed out the entry, so Enviados must not clear it
        // along with what was sent; afterwards the first pending entry counts one.
        lida.Registrar("Impressora: sem papel em C:\\Users\\ana\\x", null);
        lida.Enviados(enviados);
        Assert.Equal(1, lida.Proximos(1)[0].Vezes);
    }
}
