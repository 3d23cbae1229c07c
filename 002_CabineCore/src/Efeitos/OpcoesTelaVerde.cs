namespace Cabine.Core.Efeitos;

public enum CorTelaVerde { Verde, Azul, Escolhida }

/// <summary>
/// Como a retirada do fundo da tela verde ou azul é feita: a cor do fundo (ou uma cor escolhida),
/// a sensibilidade da cor, a suavidade das bordas, se o reflexo é tirado e se a limpeza usa IA.
/// </summary>
public sealed record OpcoesTelaVerde(
    CorTelaVerde Cor = CorTelaVerde.Verde,
    string? CorEscolhida = null,
    int Sensibilidade = 50,
    int Suavidade = 50,
    bool TirarReflexo = true,
    bool LimparComIa = false);
