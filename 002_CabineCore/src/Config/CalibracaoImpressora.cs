namespace Cabine.Core.Config;

/// <summary>Correção grosseira do deslocamento da folha, quando a impressão sai para um lado demais.</summary>
public sealed class CalibracaoImpressora
{
    /// <summary>Deslocamento horizontal. Positivo = direita, em milímetros.</summary>
    public double DeslocamentoXmm { get; set; }

    /// <summary>Deslocamento vertical. Positivo = baixo, em milímetros.</summary>
    public double DeslocamentoYmm { get; set; }

    /// <summary>Escala da impressão, em %: 100 é o tamanho original.</summary>
    public double Escala { get; set; } = 100;
}
