using System.Collections.Concurrent;
using System.Text;

namespace Cabine.Core.Camera;

/// <summary>Resposta de um comando PTP: código, parâmetros e dados.</summary>
public sealed record RespostaPtp(ushort Codigo, uint[] Parametros, byte[] Dados)
{
    /// <summary>Resposta PTP "OK" (0x2001).</summary>
    public bool Ok => Codigo == Ptp.RespostaOk;
}

/// <summary>Códigos PTP da ISO 15740, sempre em hexadecimal como na especificação.</summary>
public static class Ptp
{
    public const ushort RespostaOk = 0x2001;

    /// <summary>0x2019: a câmera está ocupada.</summary>
    public const ushort RespostaOcupada = 0x2019;
    public const ushort ObterInfoDispositivo = 0x1001;
    public const ushort ObterInfoObjeto = 0x1008;
    public const ushort ObterObjeto = 0x1009;
    public const ushort ApagarObjeto = 0x100B;
    public const ushort ObterValorPropriedade = 0x1015;
    public const ushort MudarValorPropriedade = 0x1016;
    public const ushort EventoObjetoNovo = 0x4002;

    public const ushort FormatoJpeg = 0x3801;

    /// <summary>Texto PTP: 1 byte de contagem + unicode + terminador.</summary>
    public static string LerTexto(byte[] d, ref int i)
    {
        if (i >= d.Length)
        {
            return "";
        }

        var contagem = d[i++];

        if (contagem == 0)
        {
            return "";
        }

        // Texto declarado maior que o pacote: pula até o fim.
        if (i + (contagem * 2) > d.Length)
        {
            i = d.Length;
            return "";
        }

        var texto = Encoding.Unicode.GetString(d, i, Math.Max(0, (contagem - 1) * 2));
        i += contagem * 2;
        return texto;
    }

    public static ushort U16(byte[] d, int i) => i + 2 <= d.Length ? BitConverter.ToUInt16(d, i) : (ushort)0;

    public static uint U32(byte[] d, int i) => i + 4 <= d.Length ? BitConverter.ToUInt32(d, i) : 0u;

    public static ushort[] LerLista16(byte[] d, ref int i)
    {
        var n = (int)Math.Min(U32(d, i), 4096u);
        i += 4;
        var lista = new ushort[Math.Max(0, Math.Min(n, (d.Length - i) / 2))];

        for (var k = 0; k < lista.Length; k++)
        {
            lista[k] = U16(d, i);
            i += 2;
        }

        return lista;
    }

    /// <summary>Acha o primeiro JPEG (FF D8 FF) a partir de <paramref name="inicio"/> e corta até o último FF D9 do pacote.</summary>
    public static byte[]? AcharJpeg(byte[] d, int inicio = 0)
    {
        for (var i = Math.Max(0, inicio); i + 3 < d.Length; i++)
        {
            if (d[i] is 0xFF && d[i + 1] is 0xD8 && d[i + 2] is 0xFF)
            {
                var fim = d.Length;
                for (var j = d.Length - 2; j > i; j--)
                {
                    if (d[j] is 0xFF && d[j + 1] is 0xD9)
                    {
                        fim = j + 2;
                        break;
                    }
                }

                return d[i..fim];
            }
        }

        return null;
    }
}

/// <summary>O que a câmera anuncia no GetDeviceInfo: extensão do fabricante, marca, modelo, versão e os códigos PTP que ela suporta.</summary>
public sealed record InfoPtp(uint Extensao, string Fabricante, string Modelo, string Versao, HashSet<ushort> Comandos, HashSet<ushort> Propriedades)
{
    /// <summary>Extensão PTP da Nikon.</summary>
    public const uint ExtensaoNikon = 10u;

    /// <summary>Extensão PTP da Sony.</summary>
    public const uint ExtensaoSony = 17u;

    public static InfoPtp Ler(byte[] d)
    {
        var i = 2;
        var ext = Ptp.U32(d, i);
        i += 6;
        Ptp.LerTexto(d, ref i);
        i += 2;
        var comandos = Ptp.LerLista16(d, ref i).ToHashSet();
        Ptp.LerLista16(d, ref i);
        var propriedades = Ptp.LerLista16(d, ref i).ToHashSet();
        Ptp.LerLista16(d, ref i);
        Ptp.LerLista16(d, ref i);
        var fab = Ptp.LerTexto(d, ref i);
        var mod = Ptp.LerTexto(d, ref i);
        var ver = Ptp.LerTexto(d, ref i);
        return new InfoPtp(ext, fab, mod, ver, comandos, propriedades);
    }
}
