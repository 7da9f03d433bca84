// Stand-in for the RENAVE web service (DespachanteDto, ClienteRenave): knows the dealer by the client
// certificate, whose CN is "NOME:CNPJ" as on Brazilian A1 company certificates, and keeps each
// dealer's stock entries in memory.
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class Renave
{
    const string Host = "renave-api.local-vendor.example";
    static readonly Dictionary<string, List<JsonObject>> estoques = new();
    static int ultimoId;

    public static void Mapear(WebApplication app)
    {
        app.MapGet("/api/cliente-autenticado", async (HttpContext contexto) =>
        {
            var (nome, cnpj, recusa) = await Lojista(contexto);
            return recusa ?? Resposta.Json(new { cnpj, nome });
        }).RequireHost(Host);

        app.MapPost("/api/estoques", async (HttpContext contexto, JsonObject corpo) =>
        {
            var (_, cnpj, recusa) = await Lojista(contexto);
            if (recusa != null)
                return recusa;
            if (corpo["placa"] is null)
                return Resposta.Erro(422, "Placa não informada", "O campo placa é obrigatório na entrada em estoque");
            corpo["id"] = Interlocked.Increment(ref ultimoId);
            lock (estoques)
            {
                if (!estoques.ContainsKey(cnpj))
                    estoques[cnpj] = new List<JsonObject>();
                estoques[cnpj].Add(corpo);
            }
            return Resposta.Json(corpo);
        }).RequireHost(Host);

        app.MapGet("/api/estoques", async (HttpContext contexto, string placa) =>
        {
            var (_, cnpj, recusa) = await Lojista(contexto);
            if (recusa != null)
                return recusa;
            List<JsonObject> encontrados;
            lock (estoques)
                encontrados = estoques.GetValueOrDefault(cnpj, new List<JsonObject>()).FindAll(e => (string?)e["placa"] == placa);
            return encontrados.Count > 0
                ? Resposta.Json(encontrados)
                : Resposta.Erro(404, "Estoque não encontrado", $"Nenhuma entrada em estoque da placa {placa}");
        }).RequireHost(Host);
    }

    static async Task<(string nome, string cnpj, IResult? recusa)> Lojista(HttpContext contexto)
    {
        var certificado = await contexto.Connection.GetClientCertificateAsync();
        if (certificado == null)
            return ("", "", Results.StatusCode(401));
        var partes = certificado.GetNameInfo(X509NameType.SimpleName, false).Split(':');
        if (partes.Length != 2 || !Regex.IsMatch(partes[1], @"^\d{14}$"))
            return ("", "", Results.StatusCode(403));
        return (partes[0], partes[1], null);
    }
}
