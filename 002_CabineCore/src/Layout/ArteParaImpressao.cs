/*
 * Layout option enums; each unset value is its first member, which for FiltroFoto is Nenhum.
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

public enum FiltroFoto
{
    Nenhum,
    PretoBranco,
    Sepia,
    Quente,
    Frio,
    Vivo,
    Suave,
}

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
