/*
 * Plain settable properties with defaults hold the animation settings for the booth stages.
 * Animations start enabled, and each stage entry is an optional string.
 */
namespace Cabine.Core.Config;

/// <summary>
/// As animações de imagens exibidas nas etapas da cabine.
/// </summary>
public sealed class ConfigAnimacoes
{
    public bool Ativas { get; set; } = true;
    public bool EmTodosEquipamentos { get; set; }
    public string? Pasta { get; set; }
    public string LetraAntesDaFoto { get; set; } = "b";
    public bool InicialTrocando { get; set; }
    public string? Inicial { get; set; }
    public string LetraDepoisDaFoto { get; set; } = "";
    public string? Processando { get; set; }
    public string? Fim { get; set; }
}
