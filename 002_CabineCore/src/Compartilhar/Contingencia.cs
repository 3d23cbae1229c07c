using Cabine.Core.Eventos;

namespace Cabine.Core.Compartilhar;

/// <summary>Regras da contingência, isoladas do Wi-Fi e do codificador para os testes cobrirem.</summary>
public static class Contingencia
{
    /// <summary>
    /// A nuvem está ativa mas fora do ar, com entrega digital por QR ou e-mail: o plano B precisa valer.
    /// </summary>
    public static bool Ativa(ConfigEvento config, bool nuvemAtiva, bool nuvemFora)
        => nuvemAtiva && nuvemFora && config.EntregaDigital && (config.QrLigado || config.EmailLigado);

    /// <summary>Com a nuvem ativa e fora do ar, o convidado ainda pode pedir a foto por e-mail, até o máximo por sessão.</summary>
    public static bool ReceberDepoisPorEmail(ConfigEvento config, bool nuvemAtiva, bool nuvemFora, int jaPedidos)
        => nuvemAtiva && nuvemFora && config.EntregaDigital && jaPedidos < FilaEmails.MaximoPorSessao;

    /// <summary>
    /// O que falta para o plano B funcionar, em português para falar com o operador. Null = está pronto.
    /// Ordem: Wi-Fi configurado, depois rede, depois servidor.
    /// </summary>
    public static string? FaltaNoPlanoB(string wifiNome, bool servidorRodando, bool temRedeLocal)
    {
        if (string.IsNullOrWhiteSpace(wifiNome))
        {
            return "Configure o Wi-Fi do equipamento (nome e senha da rede do roteador ou do hotspot) " +
                "na aba Compartilhar, em QR code sem internet (Wi-Fi). " +
                "Se a internet cair, o convidado entra nele para baixar a foto.";
        }

        if (!temRedeLocal)
        {
            return "O computador não está em nenhuma rede. Ligue o roteador ou o hotspot \"" + wifiNome.Trim() +
                "\" e conecte o computador nele.";
        }

        if (!servidorRodando)
        {
            return "O servidor de fotos do equipamento está desligado (porta em uso por outro programa). " +
                "Feche o outro programa ou reinicie o IxtaLia.";
        }

        return null;
    }

    /// <summary>Escape do formato WIFI:T:WPA;S:SSID;P:senha;; — o QR leva o Wi-Fi do equipamento.</summary>
    public static string ConteudoQrWifi(string nome, string senha)
    {
        static string Escapar(string texto)
            => texto.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace(":", "\\:").Replace("\"", "\\\"");

        nome = nome.Trim();

        return string.IsNullOrEmpty(senha)
            ? "WIFI:T:nopass;S:" + Escapar(nome) + ";;"
            : $"WIFI:T:WPA;S:{Escapar(nome)};P:{Escapar(senha)};;";
    }
}
