/*
 * Describes one object on the template page, with a single flat set of properties shared by every
 * Tipo. These cover position and size in sheet pixels, rotation, colours as eight-digit hex
 * strings, text and font settings, a file name, and QR settings. Copiar gives an independent copy
 * because every property is a value type, an enum or an immutable string.
 */
namespace Cabine.Core.Layout;

public sealed class ElementoLayout
{
    public TipoElemento Tipo { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Largura { get; set; }
    public double Altura { get; set; }
    public double Rotacao { get; set; }
    /// <summary>Número da foto na sessão; 0 = numerada pela ordem do elemento.</summary>
    public int Pose { get; set; }
    public double Cantos { get; set; }
    public string Cor { get; set; } = "#FF1B2350";
    public string CorBorda { get; set; } = "#FFFFFFFF";
    public double Borda { get; set; }
    public double Opacidade { get; set; } = 1;
    public string Texto { get; set; } = "";
    public string Fonte { get; set; } = "Georgia";
    /// <summary>Arquivo de fonte dentro da pasta do modelo.</summary>
    public string? ArquivoFonte { get; set; }
    public double TamanhoFonte { get; set; } = 60;
    public bool Negrito { get; set; }
    public bool Italico { get; set; }
    public double EspacoLetras { get; set; }
    public AlinhamentoTexto Alinhamento { get; set; } = AlinhamentoTexto.Centro;
    /// <summary>Arquivo dentro da pasta do modelo.</summary>
    public string? Arquivo { get; set; }
    public string CorQuadradinhos { get; set; } = "#FF000000";
    public string CorFundoQr { get; set; } = "#FFFFFFFF";
    public int MargemQr { get; set; } = 4;
    /// <summary>Texto impresso embaixo do QR quando o evento não definiu link nenhum.</summary>
    public string TextoSemLink { get; set; } = "";
    /// <summary>O que esse QR representa.</summary>
    public DestinoQr Destino { get; set; }

    public ElementoLayout Copiar() => (ElementoLayout)MemberwiseClone();
}
