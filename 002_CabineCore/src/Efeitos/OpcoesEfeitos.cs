namespace Cabine.Core.Efeitos;

public enum ModoFundo { Original, TelaVerde, Trocar, Desfocar, PretoBranco }
public enum EfeitoArtistico { Nenhum, Cartoon, Lapis, Quadrinhos, Aquarela, PopArt, PretoBrancoDramatico }

/// <summary>Transformações opcionais escolhidas nas configurações para cada foto.</summary>
public sealed record OpcoesEfeitos(
    ModoFundo Fundo = ModoFundo.Original,
    string? ImagemFundo = null,
    bool PeleSuave = false,
    EfeitoArtistico Artistico = EfeitoArtistico.Nenhum,
    OpcoesTelaVerde? TelaVerde = null)
{
    /// <summary>Indica se há pelo menos uma transformação além da foto original.</summary>
    public bool Algum => Fundo != ModoFundo.Original || PeleSuave || Artistico != EfeitoArtistico.Nenhum;

    /// <summary>Indica se precisa da rede de pessoas para recortar ou destacar alguém.</summary>
    public bool PrecisaIa => Fundo != ModoFundo.Original && !(Fundo == ModoFundo.TelaVerde && !AjustesTelaVerde.LimparComIa);

    /// <summary>Ajustes da tela verde, usados fora dela também para o efeito pop art.</summary>
    public OpcoesTelaVerde AjustesTelaVerde =>
        TelaVerde ?? new OpcoesTelaVerde(CorTelaVerde.Verde, null, 50, 50, true, false);

    /// <summary>Indica se alguma etapa precisa da rede de pessoas.</summary>
    public bool UsaIa => PrecisaIa || PeleSuave || Artistico == EfeitoArtistico.PopArt;
}
