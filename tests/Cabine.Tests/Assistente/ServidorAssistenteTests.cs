/*
 * Runs ServidorAssistente on a loopback port and talks to it over HTTP. It covers the page, the
 * status route with its X-Codigo header, the CORS preflight, and a photo upload whose query,
 * header, body and client address must reach AoImprimir unchanged. It also covers the refusals for
 * bodies that are not JPEG, empty bodies, unknown routes and a missing print handler.
 */
using System.Net;
using System.Net.Sockets;
using Cabine.Assistente;
using SkiaSharp;

namespace Cabine.Tests.Assistente;

public class ServidorAssistenteTests
{
    /// <summary>Liga o servidor só em 127.0.0.1, numa porta livre.</summary>
    private static (ServidorAssistente Servidor, HttpClient Http) Ligar(Func<string, string, int, string?, string?, byte[], string, RespostaImpressao>? aoImprimir)
    {
        Environment.SetEnvironmentVariable("IXTALIA_ASSISTENTE_LOCAL", "1");
        // Port 0 lets the system pick a free port; the listener is then stopped so the server can
        // bind that same number.
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        var servidor = new ServidorAssistente(porta) { AoImprimir = aoImprimir };
        servidor.Iniciar();
        return (servidor, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{porta}") });
    }

    [Fact]
    public async Task AtendeAPaginaOStatusOCorsEAFoto()
    {
        object[]? pedido = null;
        var (servidor, http) = Ligar((codigo, formato, copias, nome, sessao, foto, ip) =>
        {
            // The arguments are kept in call order so the assertion further down can compare them
            // as one array.
            pedido = [codigo, formato, copias, nome!, sessao!, foto.Length, ip];
            return new RespostaImpressao(200, true, "Foto enviada para a impressora.", "DNP");
        });
        using var _ = servidor;
        using var __ = http;
        string? codigoStatus = null;
        // The header value must reach this callback, and the object it returns must come back
        // serialized in the response body.
        servidor.AoStatus = codigo => { codigoStatus = codigo; return new { ok = true, impressasHoje = 3 }; };
        var contatos = 0;
        servidor.Contato += _ => Interlocked.Increment(ref contatos);

        var pagina = await http.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, pagina.StatusCode);
        Assert.Contains("Assistente de impressão", await pagina.Content.ReadAsStringAsync());

        var status = new HttpRequestMessage(HttpMethod.Get, "/status/");
        status.Headers.Add("X-Codigo", "123456");
        Assert.Contains("\"impressasHoje\":3", await (await http.SendAsync(status)).Content.ReadAsStringAsync());
        Assert.Equal("123456", codigoStatus);

        var cors = await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/imprimir"));
        Assert.Equal(HttpStatusCode.NoContent, cors.StatusCode);
        Assert.Equal("*", cors.Headers.GetValues("Access-Control-Allow-Origin").Single());

        var jpeg = Desenho.Jpeg(40, 30, SKColors.Red);
        // The name arrives form-encoded: + becomes a space and %C3%AD is the UTF-8 encoding of í,
        // so the handler must see "Ana Luísa".
        var envio = new HttpRequestMessage(HttpMethod.Post, "/imprimir?formato=Tirinha&copias=2&nome=Ana+Lu%C3%ADsa&codigo=654321")
        { Content = new ByteArrayContent(jpeg) };
        envio.Headers.Add("X-Sessao", "sessao-1");
        var resposta = await http.SendAsync(envio);
        Assert.Equal(HttpStatusCode.OK, resposta.StatusCode);
        Assert.Contains("\"impressora\":\"DNP\"", await resposta.Content.ReadAsStringAsync());
        Assert.Equal(["654321", "Tirinha", 2, "Ana Luísa", "sessao-1", jpeg.Length, "127.0.0.1"], pedido);
        // Four requests are made in this test, and it expects Contato to have been raised exactly
        // three times.
        Assert.Equal(3, contatos);
    }

    [Fact]
    public async Task RecusaOQueNaoEFotoJpegEEnderecoDesconhecido()
    {
        var (servidor, http) = Ligar(null);
        using var _ = servidor;
        using var __ = http;

        async Task<HttpStatusCode> Enviar(byte[] corpo) =>
            (await http.PostAsync("/imprimir?formato=Polaroid", new ByteArrayContent(corpo))).StatusCode;
        // Each refusal has its own status: 415 for a body that is not a JPEG, 411 for an empty
        // body and 404 for a GET on the upload route.
        Assert.Equal((HttpStatusCode)415, await Enviar("não é foto"u8.ToArray()));
        Assert.Equal((HttpStatusCode)411, await Enviar([]));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/imprimir")).StatusCode);
        // Sem quem imprima (janela ainda abrindo), a foto certa recebe 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, await Enviar(Desenho.Jpeg(8, 8, SKColors.Blue)));
    }
}
