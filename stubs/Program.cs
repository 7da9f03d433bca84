// Stand-in host, not the real servers: serves the RENAVE web service (Renave.cs) and the stock API
// (ApiEstoque.cs) over HTTPS on 127.0.0.1:443 for the Local environment's two host names, and the
// gateways (Gateway.cs) on the ports that dados.json names. stubs/setup makes its certificates.
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Https;

var dados = JsonDocument.Parse(File.ReadAllText("dados.json")).RootElement;
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, escuta => escuta.UseHttps(https =>
{
    https.ServerCertificate = X509CertificateLoader.LoadPkcs12FromFile("/var/lib/comunicador-stubs/servidor.pfx", "stubs");
    https.SslProtocols = SslProtocols.Tls12;
    https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
    https.CheckCertificateRevocation = false;
})));
var app = builder.Build();
Renave.Mapear(app);
ApiEstoque.Mapear(app, dados);
Gateway.Iniciar(dados);
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("stand-ins prontos"));
app.Run();

static class Resposta
{
    // Acentos como texto, legíveis no que os stand-ins imprimem.
    public static readonly JsonSerializerOptions Legivel = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static IResult Json(object? corpo, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(corpo, Legivel), "application/json", statusCode: status);

    // O corpo de erro no formato de ErroRenave.
    public static IResult Erro(int status, string titulo, string detalhe) => Json(new
    {
        titulo,
        detalhe,
        mensagemParaUsuarioFinal = titulo,
        logIdRastreabilidade = Guid.NewGuid().ToString(),
        dataHora = DateTime.Now
    }, status);
}
