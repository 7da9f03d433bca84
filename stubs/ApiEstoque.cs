// Stand-in for the stock API's POST /api/ManutencaoDAO (ManutencaoDao): runs the stored procedures
// that the program names against this stand-in's own data, dados.json and a transaction counter.
using System.Text.Json;
using System.Text.Json.Nodes;

static class ApiEstoque
{
    const string Host = "api.local-vendor.example";
    static int ultimaTransacao;

    public static void Mapear(WebApplication app, JsonElement dados)
    {
        app.MapPost("/api/ManutencaoDAO", (JsonObject corpo) =>
        {
            var procedure = (string?)corpo["NomeStoredProcedure"];
            var parametros = corpo["parametros"] as JsonObject ?? new JsonObject();
            switch (procedure)
            {
                case "stp_Sys_Log_Gravar":
                    Console.WriteLine($"[log] {parametros.ToJsonString(Resposta.Legivel)}");
                    return Results.Ok();
                case "stp_Est_Transacao_Ins":
                    var idTransacao = Interlocked.Increment(ref ultimaTransacao).ToString();
                    Console.WriteLine($"[transacao {idTransacao}] {parametros.ToJsonString(Resposta.Legivel)}");
                    return Resposta.Json(new[] { new { IdTransacao = idTransacao } });
                case "stp_Tray_Sel":
                    var cnpj = (string?)parametros["@CnpjEstabelecimento"];
                    var estabelecimento = dados.GetProperty("Estabelecimentos").EnumerateArray()
                        .FirstOrDefault(e => e.GetProperty("Cnpj").GetString() == cnpj);
                    return Resposta.Json(estabelecimento.ValueKind == JsonValueKind.Undefined ? null : estabelecimento.GetProperty("Gateways"));
                case "stp_BaixarAtualizador":
                    var atualizador = dados.GetProperty("Atualizador");
                    var arquivo = atualizador.GetProperty("Arquivo").GetString();
                    if (string.IsNullOrEmpty(arquivo))
                        return Resposta.Json(null);
                    return Resposta.Json(new[]
                    {
                        new { ArquivoAtualizacao = Convert.ToBase64String(File.ReadAllBytes(arquivo)), Versao = atualizador.GetProperty("Versao").GetString() }
                    });
                default:
                    return Resposta.Erro(400, "Procedure desconhecida", $"A procedure {procedure} não existe");
            }
        }).RequireHost(Host);
    }
}
