/*
 * Checks the on-disk email queue. Each request is a JSON file under Envios/Emails, named by
 * session and sequence number. The tests cover per-session limits, counting, removal and expiry,
 * plus the mapping from an HTTP status to the next queue action.
 */
using Cabine.Core.Compartilhar;

namespace Cabine.Tests.Compartilhar;

public class FilaEmailsTests
{
    [Fact]
    public void GuardaOPedidoComoArquivoERespeitaOsLimitesDaSessao()
    {
        using var pasta = new PastaTemporaria();
        var quando = new DateTime(2026, 3, 2, 10, 0, 0);

        // The address is trimmed and lowercased before it is stored, and the first request of
        // session s1 becomes s1_e1.json.
        Assert.True(FilaEmails.Adicionar(pasta.Caminho, "s1", "123456", " Ana@Exemplo.com ", quando));
        var arquivo = Assert.Single(FilaEmails.Pendentes(pasta.Caminho));
        Assert.Equal(Path.Combine(pasta.Caminho, "Envios", "Emails", "s1_e1.json"), arquivo);
        var pedido = FilaEmails.Ler(arquivo)!;
        Assert.Equal(("s1", "123456", "ana@exemplo.com", quando), (pedido.Sessao, pedido.Codigo, pedido.Email, pedido.CriadoEm));

        // A repeated address (after this normalising) is refused, and so is one without an @.
        Assert.False(FilaEmails.Adicionar(pasta.Caminho, "s1", "123456", "ana@exemplo.com"));
        Assert.False(FilaEmails.Adicionar(pasta.Caminho, "s1", "123456", "sem-arroba"));
        Assert.True(FilaEmails.Adicionar(pasta.Caminho, "s1", "123456", "b@exemplo.com"));
        Assert.True(FilaEmails.Adicionar(pasta.Caminho, "s1", "123456", "c@exemplo.com"));
        // With three requests already queued for s1, a fourth is refused, and the count stays at
        // three.
        Assert.False(FilaEmails.Adicionar(pasta.Caminho, "s1", "123456", "d@exemplo.com"));
        Assert.Equal(3, FilaEmails.Contar(pasta.Caminho));

        Assert.Equal(3, FilaEmails.RemoverDaSessao(pasta.Caminho, "s1"));
        Assert.Equal(0, FilaEmails.Contar(pasta.Caminho));
        // A request eight days old counts as expired.
        Assert.True(FilaEmails.Vencido(pedido, quando.AddDays(8)));
    }

    [Theory]
    [InlineData(200, AcaoEmail.Enviado)]
    [InlineData(422, AcaoEmail.Descartar)]
    [InlineData(429, AcaoEmail.PausarFila)]
    [InlineData(500, AcaoEmail.TentarDepois)]
    public void AcaoDaRespostaSegueOStatus(int status, AcaoEmail acao) => Assert.Equal(acao, FilaEmails.AcaoDaResposta(status));
}
