using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Cabine.Core.Eventos;

namespace Cabine.Core.Compartilhar;

/// <summary>
/// Identificador público do evento na nuvem: SHA-256 do texto "{Id}|{Ticks}|{chave}" (UTF-8),
/// reduzido a 14 caracteres do alfabeto abaixo.
/// </summary>
public static class Nuvem
{
    /// <summary>32 caracteres: letras minúsculas sem l e o, e os dígitos 2 a 9.</summary>
    private const string AlfabetoProva = "abcdefghijkmnpqrstuvwxyz23456789";

    /// <summary>Tamanho mínimo da senha da galeria, quando há senha.</summary>
    public const int MinimoSenhaGaleria = 6;

    /// <summary>
    /// Id curto (14 caracteres) que identifica o evento na nuvem, a partir do Id e dos ticks do evento e da chave.
    /// </summary>
    public static string IdEvento(Evento evento, string chave)
    {
        (var id, var ticks) = Prova(evento);
        return IdEvento(id, ticks, chave);
    }

    /// <summary>(id, ticks) do evento no mesmo formato que entra no texto do hash.</summary>
    public static (string Id, string Ticks) Prova(Evento evento)
        => (evento.Id.ToString(), TicksDoEvento(evento));

    /// <summary>
    /// Ticks do evento como string decimal inteira.
    /// TicksNuvem (parse InvariantCulture) vence; sem valor válido, igual CriadoEm.Ticks.
    /// </summary>
    public static string TicksDoEvento(Evento evento)
        => !string.IsNullOrWhiteSpace(evento.TicksNuvem)
            && long.TryParse(
                evento.TicksNuvem!.Trim(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var t)
        ? t.ToString(CultureInfo.InvariantCulture)
        : evento.CriadoEm.Ticks.ToString(CultureInfo.InvariantCulture);

    /// <summary>Mesmo cálculo com Id e Ticks já formatados (Ticks = decimal inteiro).</summary>
    public static string IdEvento(string id, string ticks, string chave)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{id}|{ticks}|{chave}"));

        var letras = new StringBuilder(14);
        for (var i = 0; i < 14; i++)
        {
            letras.Append(AlfabetoProva[hash[i] % AlfabetoProva.Length]);
        }

        return letras.ToString();
    }

    /// <summary>Endereço da galeria pública: site do operador + /g/{IdEvento}. Null se falta site.</summary>
    public static string? EnderecoGaleria(string enderecoSite, Evento evento, string chave)
        => string.IsNullOrWhiteSpace(enderecoSite) ? null : enderecoSite.Trim().TrimEnd('/') + "/g/" + IdEvento(evento, chave);

    /// <summary>Senha é opcional; se escolhida, com no mínimo <see cref="MinimoSenhaGaleria"/> caracteres.</summary>
    public static bool SenhaGaleriaAceita(string senha)
        => string.IsNullOrWhiteSpace(senha) || senha.Trim().Length >= MinimoSenhaGaleria;

    /// <summary>
    /// SHA-256 (hex minúsculo) da senha da galeria; sem senha → null.
    /// </summary>
    public static string? HashSenha(string senha)
        => string.IsNullOrWhiteSpace(senha)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(senha.Trim()))).ToLowerInvariant();
}
