/*
 * Checks the cloud event id, the gallery link and the gallery password helpers. The id is built
 * from the event id, a ticks value and a key. Stored ticks take precedence over the creation date,
 * so the id stays the same even if the date is edited.
 */
using Cabine.Core.Compartilhar;
using Cabine.Core.Eventos;

namespace Cabine.Tests.Compartilhar;

public class NuvemTests
{
    [Fact]
    public void IdDoEventoFicaFixoEMontaAGaleria()
    {
        var criado = new DateTime(2026, 3, 2, 10, 0, 0);
        var evento = new Evento { Id = "festa-ana", CriadoEm = criado };

        // SHA-256 de "festa-ana|639080424000000000|chave" no alfabeto de 32 letras.
        Assert.Equal("ptyncpyg7h9q3s", Nuvem.IdEvento(evento, "chave"));
        // The base is trimmed and the id is appended under /g/. An empty base gives null.
        Assert.Equal("https://site.com/g/ptyncpyg7h9q3s", Nuvem.EnderecoGaleria(" https://site.com/ ", evento, "chave"));
        Assert.Null(Nuvem.EnderecoGaleria("", evento, "chave"));

        // Os ticks guardados vencem a data; ticks ilegíveis caem na data.
        var copia = new Evento { Id = "festa-ana", CriadoEm = criado.AddDays(1), TicksNuvem = $" {criado.Ticks} " };
        Assert.Equal("ptyncpyg7h9q3s", Nuvem.IdEvento(copia, "chave"));
        // "-5" cannot be read as ticks, so the id falls back to the ticks of the creation date,
        // which here is one day later.
        copia.TicksNuvem = "-5";
        Assert.Equal(Nuvem.IdEvento("festa-ana", criado.AddDays(1).Ticks.ToString(), "chave"), Nuvem.IdEvento(copia, "chave"));
        // A different key gives a different id.
        Assert.NotEqual("ptyncpyg7h9q3s", Nuvem.IdEvento(evento, "outra"));
    }

    [Fact]
    public void SenhaDaGaleria()
    {
        // The hash is a 64-character lowercase hex string, and a blank password gives null.
        Assert.Equal("a36cac71d1a44a1593a22d98403455bd2d6f737e465c4cf3fcead29381a08335", Nuvem.HashSenha(" segredo "));
        Assert.Null(Nuvem.HashSenha(" "));
        // An empty password is accepted. Five digits padded with spaces are rejected, while six
        // digits pass.
        Assert.True(Nuvem.SenhaGaleriaAceita(""));
        Assert.False(Nuvem.SenhaGaleriaAceita(" 12345 "));
        Assert.True(Nuvem.SenhaGaleriaAceita("123456"));
    }
}
