/*
 * Checks that the Plural helpers give the singular for one and the plural for zero or two.
 */
using Cabine.Core.Infra;

namespace Cabine.Tests.Infra;

public class PluralTests
{
    [Fact]
    public void SingularSoNoUm()
    {
        Assert.Equal("1 sessão", Plural.Sessoes(1));
        Assert.Equal("0 dias", Plural.Dias(0));
        Assert.Equal("2 impressões", Plural.Impressoes(2));
    }
}
