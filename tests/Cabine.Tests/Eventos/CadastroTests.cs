/*
 * Covers the guest sign-up form: which steps are shown, how multiple-choice options are split, the
 * phone mask and its validation, email validation, combining accents from the on-screen keyboard,
 * and the CSV sheet that stores answers. The sheet test writes two answers and reads them back. It
 * then shows that changing the questions moves the writing to a new numbered file.
 */
using Cabine.Core.Eventos;

namespace Cabine.Tests.Eventos;

public class CadastroTests
{
    [Fact]
    public void PassosSaoOsCamposLigadosAsCincoPrimeirasPerguntasValidasEOAceite()
    {
        // A fresh CampoCadastro for Email adds no step, while the default Nome and WhatsApp fields
        // do. The blank question is dropped, and so is the choice question whose two options
        // collapse into one. Of P1 to P6, only the first five are kept.
        var config = new ConfigCadastro
        {
            Ligado = true,
            Email = new CampoCadastro(),
            Perguntas = [new() { Texto = " " }, new() { Texto = "Cor?", Tipo = TipoPergunta.MultiplaEscolha, Opcoes = "Azul, azul" },
                .. Enumerable.Range(1, 6).Select(i => new PerguntaCadastro { Texto = $"P{i}", Obrigatoria = i == 1 })],
        };

        var passos = CadastroConvidado.Passos(config);

        Assert.Equal([TipoPassoCadastro.Nome, TipoPassoCadastro.WhatsApp, .. Enumerable.Repeat(TipoPassoCadastro.Pergunta, 5), TipoPassoCadastro.Aceite], passos.Select(p => p.Tipo));
        // Nome is required and WhatsApp optional. IndicePergunta counts only the kept questions,
        // so P1 is index 0 and P5 is index 4, even though P1 is third in the list.
        Assert.Equal((true, false, "P1", 0, true), (passos[0].Obrigatorio, passos[1].Obrigatorio, passos[2].Pergunta!.Texto, passos[2].IndicePergunta, passos[2].Obrigatorio));
        Assert.Equal(("P5", 4), (passos[6].Pergunta!.Texto, passos[6].IndicePergunta));
        // Options are trimmed, empty ones and case-insensitive repeats are dropped, and the list
        // stops at eight, so "i" is left out.
        Assert.Equal(["a", "b", "c", "d", "e", "f", "g", "h"], CadastroConvidado.SepararOpcoes("a, b,,A, c,d,e,f,g,h,i"));

        // Sem campo nem pergunta válida não há formulário, nem aceite sozinho.
        var vazio = new ConfigCadastro { Ligado = true, Nome = null!, WhatsApp = null!, Email = null!, Perguntas = [config.Perguntas[1]] };
        // Only the invalid question remains, so the form is off and has no steps. A blank second
        // argument gives the generic consent text.
        Assert.False(vazio.Ativo);
        Assert.Empty(CadastroConvidado.Passos(vazio));
        Assert.Equal("Aceito receber novidades de quem organiza este evento", CadastroConvidado.TextoAceite(vazio, " "));
    }

    /// <summary>
    /// The mask builds up as digits arrive. A leading 55 country code is removed and digits past
    /// eleven are ignored. Validity needs an area code that does not start with 0 and a 9 as the
    /// first digit of the number.
    /// </summary>
    [Theory]
    [InlineData("1", "(1", false)]
    [InlineData("119", "(11) 9", false)]
    [InlineData("1198765", "(11) 98765", false)]
    [InlineData("+55 (11) 98765-4321", "(11) 98765-4321", true)]
    [InlineData("11 98765 43210", "(11) 98765-4321", true)]
    [InlineData("01987654321", "(01) 98765-4321", false)]
    [InlineData("11887654321", "(11) 88765-4321", false)]
    public void CelularGanhaMascaraAosPoucosEPrecisaDeDddENoveNaFrente(string digitado, string mascara, bool valido)
    {
        Assert.Equal(mascara, CadastroConvidado.MascaraCelular(digitado));
        Assert.Equal(valido, CadastroConvidado.CelularValido(digitado));
    }

    [Theory]
    [InlineData(" Ana.Souza@Mail.com.br ", true)]
    [InlineData("ana@mail", false)]
    [InlineData("ana@mail.c", false)]
    [InlineData("ana@@mail.com", false)]
    [InlineData("ana.@mail.com", false)]
    [InlineData("ana@.mail.com", false)]
    [InlineData("an a@mail.com", false)]
    [InlineData("@mail.com", false)]
    public void EmailPrecisaDeArrobaEDominioComPonto(string email, bool valido)
        => Assert.Equal(valido, CadastroConvidado.EmailValido(email));

    [Theory]
    [InlineData('´', 'e', 'é')]
    [InlineData('~', 'n', 'ñ')]
    [InlineData('^', 'O', 'Ô')]
    [InlineData('`', 'e', null)]
    [InlineData('x', 'a', null)]
    public void AcentoDoTecladoDaTelaCombinaComALetra(char acento, char letra, char? esperado)
        => Assert.Equal(esperado, CadastroConvidado.ComAcento(acento, letra));

    [Fact]
    public void PlanilhaGravaCsvProtegidoEPassaParaOutroArquivoQuandoOCabecalhoMuda()
    {
        using var pasta = new PastaTemporaria();
        // The question text contains the CSV separator ";", so its header cell is quoted.
        var config = new ConfigCadastro { Email = new CampoCadastro(), Perguntas = [new() { Texto = " Plano; vida " }] };
        // The name starts with "=", so the sheet writes it behind an apostrophe and doubles its
        // inner quotes. The second answer has no question and is not written.
        var resposta = new RespostaCadastro
        {
            Quando = new DateTime(2026, 5, 1, 20, 15, 0), Sessao = "s1", Nome = "=HYPERLINK(\"x\")", WhatsApp = "11987654321",
            Respostas = ["viajar\nmuito", "sobra"], AceitouContato = true,
        };

        // The first write creates cadastros.csv and returns its path.
        Assert.Equal(pasta["cadastros.csv"], PlanilhaCadastros.Gravar(pasta.Caminho, config, resposta));
        PlanilhaCadastros.Gravar(pasta.Caminho, config, new RespostaCadastro { Sessao = "s2" });

        byte[] bytes = File.ReadAllBytes(pasta["cadastros.csv"]);
        // The UTF-8 byte order mark lets spreadsheet programs read the accented header correctly.
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        string texto = File.ReadAllText(pasta["cadastros.csv"]);
        Assert.StartsWith("Data;Hora;Sessão;Nome;WhatsApp;\"Plano; vida\";Aceita receber novidades\r\n"
            + "01/05/2026;20:15:00;s1;\"'=HYPERLINK(\"\"x\"\")\";(11) 98765-4321;\"viajar\nmuito\";sim\r\n", texto);
        // The empty answer writes blank fields and "não" for consent.
        Assert.EndsWith(";s2;;;;não\r\n", texto);
        var linhas = PlanilhaCadastros.Ler(texto);
        // Ler undoes the quoting, including the line break inside a field, but keeps the
        // apostrophe.
        Assert.Equal(["'=HYPERLINK(\"x\")", "viajar\nmuito"], [linhas[1][3], linhas[1][5]]);
        // Contar counts the data rows, not the header.
        Assert.Equal(2, PlanilhaCadastros.Contar(pasta.Caminho));

        config.Perguntas.Add(new() { Texto = "Idade?" });
        // Adding a question changes the header, so the next answer goes to cadastros_2.csv. Contar
        // adds the rows of both files (3), and ApagarTodos returns how many files it deleted (2).
        Assert.Equal(pasta["cadastros_2.csv"], PlanilhaCadastros.Gravar(pasta.Caminho, config, resposta));
        Assert.Equal(3, PlanilhaCadastros.Contar(pasta.Caminho));
        Assert.Equal(2, PlanilhaCadastros.ApagarTodos(pasta.Caminho));
        Assert.Equal(0, PlanilhaCadastros.Contar(pasta.Caminho));
    }
}
