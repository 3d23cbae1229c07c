/*
 * Exercises the exchange of client branding with an external site. MarcaCliente.PedidoCriar turns
 * a ConfigEvento and its arts into request JSON, LerProposta parses the reply, and Aplicar writes
 * an accepted proposal back into the same config together with the names of uploaded files. Other
 * tests cover how uploaded files are named and versioned and how PrepararArquivo checks and
 * rotates images. The last test covers how FonteValida checks a font's header and table directory,
 * using a small TrueType font built in memory by Fonte.
 */
using System.Text.Json.Nodes;
using Cabine.Core.Eventos;
using SkiaSharp;

namespace Cabine.Tests.Eventos;

public class MarcaClienteTests
{
    [Fact]
    public void PedidoVaiAoSiteEAPropostaQueVoltaEntraNaConfiguracao()
    {
        var config = new ConfigEvento { CorFundo = "#CC112233", FonteTitulos = "MinhaFonte", TipoEntrega = TipoEntrega.SoDigital, ImagemFundo = "velho.png", ImagemSorria = "sorria.png" };
        config.Textos.Sorria = "Xis!";
        config.Textos.Obrigado = "Valeu";
        var arte = new ArteEvento { Nome = " Moldura ", LarguraArte = 1200, AlturaArte = 1800, Buracos = [new(0, 0, 100, 100)] };
        var desligada = new ArteEvento { Ativa = false, LarguraArte = 1200, AlturaArte = 1800 };

        // emPe: true makes the request's principal orientation "emPe"; the inactive art is dropped
        // from layouts.
        var pedido = JsonNode.Parse(MarcaCliente.PedidoCriar("Festa", "Empresa", config, [("Polaroid", 900, 1200)], emPe: true, artes: [arte, desligada]))!;

        var visual = pedido["visual"]!;
        // The alpha byte CC is dropped from the colour, and the custom title font is sent as an
        // empty string.
        Assert.Equal(("#112233", "", "emPe"), ((string)visual["corFundo"]!, (string)visual["fonte"]!, (string)pedido["principal"]!));
        // Of the two custom texts only Sorria is sent; Obrigado appears neither here nor in
        // textosPadrao.
        Assert.Equal("""{"Sorria":"Xis!"}""", visual["textos"]!.ToJsonString());
        Assert.Null(pedido["textosPadrao"]!["Obrigado"]);
        // SoDigital turns the print button off and the QR button on.
        Assert.Equal((false, true), ((bool)pedido["botoes"]!["imprimir"]!, (bool)pedido["botoes"]!["qr"]!));
        // The art name is trimmed, and fotos counts its single hole.
        Assert.Equal("""[{"nome":"Moldura","largura":1200,"altura":1800,"fotos":1}]""", pedido["layouts"]!.ToJsonString());

        var proposta = MarcaCliente.LerProposta("""
            {"codigo":"ab-12","estado":"enviada","versao":3,"validade":"2026-06-01T10:00:00+03:00",
             "visual":{"corFundo":"#00ff00","corTexto":"#ffffff","fonte":"","posicaoLogo":"CantoDireito","tamanhoLogo":"Grande",
                       "textos":{"FotoDeTotal":"Foto {0}","Sorria":"Olha o passarinho","Obrigado":"x","Repetir":5}},
             "arquivos":{"logo":{"nome":"logo.png","tipo":"png","tamanho":10},"moldura1":{"nome":"m.png"}}}
            """)!;
        // The +03:00 offset is removed, giving the UTC clock time three hours earlier; estado
        // "enviada" sets Enviada.
        Assert.Equal((true, 3, new DateTime(2026, 6, 1, 7, 0, 0)), (proposta.Enviada, proposta.Versao, proposta.Validade));
        // Only the moldura1 file key is listed as a frame; the logo key is not.
        Assert.Equal(["moldura1"], proposta.Molduras);
        // A non-string text value such as Repetir is discarded while reading.
        Assert.DoesNotContain("Repetir", proposta.Visual.Textos.Keys);

        // Only the logo has an uploaded file name in the map; "sorria" in the last list keeps the
        // current ImagemSorria.
        MarcaCliente.Aplicar(proposta, config, new Dictionary<string, string> { ["logo"] = "cliente_ab12_logo_v3.png" }, ["sorria"]);

        // The colour gains an opaque FF alpha and is upper-cased, the white text colour ends as
        // null, and the empty font leaves MinhaFonte in place.
        Assert.Equal(("#FF00FF00", null, "MinhaFonte", PosicaoLogo.CantoDireito, TamanhoLogo.Grande), (config.CorFundo, config.CorTexto, config.FonteTitulos, config.PosicaoLogo, config.TamanhoLogo));
        // ImagemFundo, which is neither uploaded nor kept, is cleared.
        Assert.Equal(("cliente_ab12_logo_v3.png", null, "sorria.png"), (config.LogoEvento, config.ImagemFundo, config.ImagemSorria));
        // The proposed "Foto {0}" lacks {1} and gives way to the default template; Obrigado "x" is
        // not applied, so Valeu stays.
        Assert.Equal(("Foto {0} de {1}", "Olha o passarinho", "Valeu"), (config.Textos.FotoDeTotal, config.Textos.Sorria, config.Textos.Obrigado));
        // Unparseable JSON and a visual that is an array both make LerProposta return null.
        Assert.Null(MarcaCliente.LerProposta("{ruim"));
        Assert.Null(MarcaCliente.LerProposta("""{"codigo":"x","visual":[]}"""));
    }

    [Fact]
    public void NomesEVersoesDosEnvios()
    {
        // The hyphen is removed from the code, so ab-12 becomes ab12.
        Assert.Equal("cliente_ab12_logo_v3.png", MarcaCliente.NomeArquivo("ab-12", "logo", "png", 3));
        // An empty code becomes link, the slash and accent are stripped from the key, gif is
        // stored as bin, and a negative version becomes v0.
        Assert.Equal("cliente_link_fundoIncio_v0.bin", MarcaCliente.NomeArquivo("", "fundo/Início", "gif", -1));
        Assert.StartsWith(MarcaCliente.PrefixoArquivos("ab-12"), MarcaCliente.NomeArquivo("ab-12", "fonte", "ttf", 1));
        // A copy suffix like the -2 that CaminhoLivre adds does not hide the version; a name with
        // no _v part gives null.
        Assert.Equal((3, null), (MarcaCliente.VersaoDoArquivo("cliente_ab12_logo_v3-2.png"), MarcaCliente.VersaoDoArquivo("logo.png")));
    }

    [Fact]
    public void PrepararArquivoGiraPelaOrientacaoExifERecusaOQueNaoEODito()
    {
        using var foto = new SKBitmap(40, 20);
        foto.Erase(SKColors.Red);
        foto.Erase(SKColors.Blue, new SKRectI(20, 0, 40, 20));
        byte[] jpeg = foto.Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
        // APP1 com EXIF mínimo: Orientation = 6 (girar 90° no sentido horário).
        byte[] exif = [0xFF, 0xE1, 0, 34, .. "Exif\0\0MM\0*\0\0\0\b\0\u0001"u8, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0];

        // The APP1 segment is spliced right after the two-byte JPEG start marker so the file still
        // decodes.
        var (bytes, tipo) = MarcaCliente.PrepararArquivo([.. jpeg[..2], .. exif, .. jpeg[2..]], "jpeg")!.Value;

        using var girada = SKBitmap.Decode(bytes);
        // The 40x20 image comes back 20x40 and still labelled jpeg.
        Assert.Equal(("jpeg", 20, 40), (tipo, girada.Width, girada.Height));
        // The red left half ends at the top and the blue right half at the bottom, as a clockwise
        // quarter turn requires.
        Assert.True(girada.GetPixel(10, 5).Red > 200 && girada.GetPixel(10, 35).Blue > 200);
        // Without orientation data the very same array is returned, not a copy.
        Assert.Same(jpeg, MarcaCliente.PrepararArquivo(jpeg, "jpeg")!.Value.Bytes);
        // A JPEG declared as png or gif is refused, and so are three bytes declared as webp.
        Assert.Null(MarcaCliente.PrepararArquivo(jpeg, "png"));
        Assert.Null(MarcaCliente.PrepararArquivo(jpeg, "gif"));
        Assert.Null(MarcaCliente.PrepararArquivo([1, 2, 3], "webp"));
    }

    [Fact]
    public void FonteValidaConfereCabecalhoTabelasECabecaDaFonte()
    {
        byte[] fonte = Fonte(0x00010000);
        Assert.True(MarcaCliente.FonteValida(fonte, "ttf"));
        // A TrueType header declared as otf is accepted and returned unchanged.
        Assert.Equal((fonte, "otf"), MarcaCliente.PrepararArquivo(fonte, "otf"));

        Assert.False(MarcaCliente.FonteValida(Fonte(0x4F54544F), "ttf"));   // cabeçalho OTTO dito TTF
        Assert.False(MarcaCliente.FonteValida(Fonte(0x4F54544F), "otf"));   // OTTO sem tabela CFF
        // The header and eight 16-byte records need 12 + 128 = 140 bytes, so cutting at 100 bytes
        // breaks the directory.
        Assert.False(MarcaCliente.FonteValida(fonte[..100], "ttf"));         // diretório cortado
        // head is table 2, at 140 + 64×2 = 268, and its magic number sits 12 bytes into it.
        fonte[268 + 12] = 0;                                                 // número mágico do head
        Assert.False(MarcaCliente.FonteValida(fonte, "ttf"));
    }

    /// <summary>Uma fonte TrueType mínima: oito tabelas de 64 bytes, head e maxp preenchidas.</summary>
    private static byte[] Fonte(uint versao)
    {
        string[] tabelas = ["cmap", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "name"];
        // A 12-byte header plus 16 bytes per record leaves 140 bytes before the first table.
        int inicio = 12 + 16 * tabelas.Length;
        // Eight 64-byte tables after the directory give 652 bytes, all zero until written.
        var b = new byte[inicio + 64 * tabelas.Length];
        // Writes the low tamanho bytes of valor in big-endian order, most significant first.
        void Escrever(int i, uint valor, int tamanho) { for (int k = 0; k < tamanho; k++) b[i + k] = (byte)(valor >> 8 * (tamanho - 1 - k)); }
        Escrever(0, versao, 4);
        // The table count goes at offset 4 as a 16-bit value; the other header fields stay zero.
        Escrever(4, (uint)tabelas.Length, 2);
        for (int i = 0; i < tabelas.Length; i++)
        {
            // Record i starts at 12 + 16i, and table i starts at 140 + 64i.
            int registro = 12 + 16 * i, inicioTabela = inicio + 64 * i;
            System.Text.Encoding.ASCII.GetBytes(tabelas[i]).CopyTo(b, registro);
            // Tag at +0, checksum at +4 left zero, offset at +8 and length at +12.
            Escrever(registro + 8, (uint)inicioTabela, 4);
            Escrever(registro + 12, 64, 4);
            // head gets its magic number at +12 and 1000 in the 16-bit field at +18; maxp gets 5
            // at +4.
            if (tabelas[i] == "head") { Escrever(inicioTabela + 12, 0x5F0F3CF5, 4); Escrever(inicioTabela + 18, 1000, 2); }
            if (tabelas[i] == "maxp") Escrever(inicioTabela + 4, 5, 2);
        }
        return b;
    }
}
