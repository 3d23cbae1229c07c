/*
 * Exercises session codes: generating them with or without an owner, the check characters tied to
 * the owner's email, and building the share link from a base address.
 */
using Cabine.Core.Compartilhar;

namespace Cabine.Tests.Compartilhar;

public class CodigoSessaoTests
{
    [Fact]
    public void CodigoNovoConfereComODonoEMontaOEndereco()
    {
        var codigo = CodigoSessao.Novo("ana@exemplo.com");
        // With an owner, the code is the 8-character body plus 4 check characters. Without one, it
        // is only the 8-character body, and any owner passes the check.
        Assert.Equal(12, codigo.Length);
        // Spaces around the owner do not change the check, and the base address is trimmed before
        // the path is added.
        Assert.True(CodigoSessao.Confere(codigo, " ana@exemplo.com "));
        Assert.Equal("https://site.com/f/" + codigo, CodigoSessao.Endereco(" https://site.com/ ", codigo));
        // A blank base address means there is no link at all.
        Assert.Null(CodigoSessao.Endereco(" ", codigo));

        var semDono = CodigoSessao.Novo(null);
        Assert.Equal(8, semDono.Length);
        Assert.True(CodigoSessao.Confere(semDono, "qualquer"));
    }

    [Fact]
    public void ConferenciaErradaOuForaDoAlfabetoERecusada()
    {
        var certo = "ABCDEFGH" + CodigoSessao.Conferencia("ABCDEFGH", "ana");
        Assert.True(CodigoSessao.Confere(certo, "ana"));
        Assert.False(CodigoSessao.Confere(certo, "bia"));
        Assert.False(CodigoSessao.Confere(certo, null));
        // Changing only the last check character is enough to fail verification.
        var trocada = certo[..^1] + (certo[^1] == 'Z' ? 'Y' : 'Z');
        Assert.False(CodigoSessao.Confere(trocada, "ana"));
        // Lowercase letters, a 0 outside the alphabet, a ninth body character and null all fail
        // validation.
        Assert.All(new[] { "abcdefgh", "ABCDEFG0", "ABCDEFGHJ", null }, c => Assert.False(CodigoSessao.Valido(c)));
    }
}
