/*
 * Layout option enums; each unset value is its first member. FiltroFoto lives in AjusteFoto.cs.
 */
namespace Cabine.Core.Layout;

public enum FormatoArte
{
    Polaroid,
    Tirinha,
    Horizontal10x15,
    Vertical10x15,
}

public enum TipoElemento
{
    Foto,
    Texto,
    Imagem,
    Forma,
    QrCode,
}

public enum AlinhamentoTexto { Esquerda, Centro, Direita }

public enum DestinoQr { FotoDaSessao, GaleriaDoEvento }

public enum TipoExemplo
{
    Casamento,
    Aniversario,
    Debutante,
    Corporativo,
    /// <summary>
    /// Nenhum sits last, so a default TipoExemplo is Casamento.
    /// </summary>
    Nenhum,
}
