/*
 * Lock-screen settings: whether it is on, the title and message shown, a password and an optional
 * release time.
 */
namespace Cabine.Core.Config;

/// <summary>Dados da tela de bloqueio até a cabine ser liberada.</summary>
public sealed class ConfigBloqueio
{
    public bool Ativo { get; set; }

    public string Titulo { get; set; } = "Iniciaremos em breve";
    public string Mensagem { get; set; } = "A cabine de fotos será liberada em instantes.";
    public string Senha { get; set; } = "";
    public DateTime? LiberarEm { get; set; }
}
