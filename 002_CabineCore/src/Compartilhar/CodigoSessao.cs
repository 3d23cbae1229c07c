using System.Security.Cryptography;
using System.Text;

namespace Cabine.Core.Compartilhar;

/// <summary>
/// Código curto da sessão + verificação opcional do contato (cadastro do evento).
///
/// O código tem duas partes:
///   · 8 letras sorteadas do alfabeto de 31 caracteres,
///   · 4 letras de conferência, um HMAC-SHA256 das sorteadas com a chave "codigo|" + dono,
///     truncado. Com 31 caracteres e 4 posições, um chute passa em 1 caso de 923.521 (31^4).
/// </summary>
public static class CodigoSessao
{
    /// <summary>Alfabeto sem caracteres que se confundem no papel (0/O, 1/I/L).</summary>
    public const string Alfabeto = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>Tamanho da parte sorteada no sorteio.</summary>
    public const int Sorteadas = 8;

    /// <summary>Tamanho da parte de conferência.</summary>
    public const int LetrasConferencia = 4;

    /// <summary>Monta um código. Com dono, devolve as 8 sorteadas + as 4 de conferência; sem dono, só as 8.</summary>
    public static string Novo(string? dono)
    {
        Span<char> letras = stackalloc char[Sorteadas];

        for (var i = 0; i < Sorteadas; i++)
        {
            letras[i] = Alfabeto[RandomNumberGenerator.GetInt32(Alfabeto.Length)];
        }

        string sorteadasTexto = new(letras);

        return string.IsNullOrWhiteSpace(dono) ? sorteadasTexto : sorteadasTexto + Conferencia(sorteadasTexto, dono);
    }

    /// <summary>
    /// HMAC-SHA256(Chave="codigo|" + dono, Texto=sorteadas), truncado a 4 caracteres do alfabeto.
    /// </summary>
    public static string Conferencia(string sorteadas, string dono)
    {
        var chave = Encoding.UTF8.GetBytes("codigo|" + dono.Trim());
        var hash = HMACSHA256.HashData(chave, Encoding.UTF8.GetBytes(sorteadas));

        Span<char> letras = stackalloc char[LetrasConferencia];

        for (var i = 0; i < LetrasConferencia; i++)
        {
            letras[i] = Alfabeto[hash[i] % Alfabeto.Length];
        }

        return new string(letras);
    }

    /// <summary>Sorteado puro (8 letras) ou com conferência (12). Maiúsculo e sem ambíguos.</summary>
    public static bool Valido(string? codigo)
    {
        return codigo is { Length: Sorteadas or (Sorteadas + LetrasConferencia) }
            && codigo.All(Alfabeto.Contains);
    }

    /// <summary>
    /// Confere o vínculo do código com o dono. Comparação em tempo constante.
    /// </summary>
    public static bool Confere(string? codigo, string? dono)
    {
        if (!Valido(codigo))
        {
            return false;
        }

        if (codigo!.Length == Sorteadas)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(dono))
        {
            return false;
        }

        var esperado = Conferencia(codigo[..Sorteadas], dono);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(esperado),
            Encoding.ASCII.GetBytes(codigo[Sorteadas..]));
    }

    /// <summary>Endereço da foto da sessão. Null se não há site para montar o link.</summary>
    public static string? Endereco(string enderecoSite, string codigo)
    {
        return string.IsNullOrWhiteSpace(enderecoSite) ? null : enderecoSite.Trim().TrimEnd('/') + "/f/" + codigo;
    }
}
