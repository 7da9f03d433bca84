// Stand-in for the gateway, ClienteTcp's peer: listens on each gateway of dados.json and speaks
// ClienteTcp's protocol, one line per message, each line a TransacaoTcp's JSON encrypted the way
// Util.Encrypt does (the protocol needs it). What is typed on standard input goes to the clients.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Gateway
{
    record Conexao(TcpClient Cliente, StreamWriter Escritor, int IdEstabelecimento);

    static readonly List<Conexao> conectados = new();

    public static void Iniciar(JsonElement dados)
    {
        foreach (var estabelecimento in dados.GetProperty("Estabelecimentos").EnumerateArray())
            foreach (var gateway in estabelecimento.GetProperty("Gateways").EnumerateArray())
            {
                var ouvinte = new TcpListener(IPAddress.Parse(gateway.GetProperty("Ip").GetString()!), gateway.GetProperty("Porta").GetInt32());
                ouvinte.Start();
                var idEstabelecimento = gateway.GetProperty("IdEstabelecimento").GetInt32();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var cliente = await ouvinte.AcceptTcpClientAsync();
                        _ = Task.Run(() => Atender(cliente, idEstabelecimento, ouvinte.LocalEndpoint));
                    }
                });
            }
        new Thread(LerEntrada) { IsBackground = true }.Start();
    }

    static async Task Atender(TcpClient cliente, int idEstabelecimento, EndPoint gateway)
    {
        var escritor = new StreamWriter(cliente.GetStream()) { AutoFlush = true };
        try
        {
            var leitor = new StreamReader(cliente.GetStream());
            string? linha;
            while ((linha = await leitor.ReadLineAsync()) != null)
            {
                var texto = Decrypt(linha);
                Console.WriteLine($"[gateway {gateway}] recebido: {texto}");
                var transacao = JsonNode.Parse(texto)!.AsObject();
                if ((string?)transacao["CodigoTransacao"] != "IniciarConexao")
                    continue;
                var aceito = (int?)transacao["IdEstabelecimento"] == idEstabelecimento;
                transacao["JsonRetorno"] = JsonSerializer.Serialize(aceito
                    ? (object)new { Mensagem = "Conexão aceita" }
                    : new { Erro = $"O estabelecimento {transacao["IdEstabelecimento"]} não usa este gateway" }, Resposta.Legivel);
                lock (escritor)
                    escritor.WriteLine(Encrypt(transacao.ToJsonString(Resposta.Legivel)));
                if (aceito)
                    lock (conectados)
                        conectados.Add(new Conexao(cliente, escritor, idEstabelecimento));
            }
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
        {
        }
        lock (conectados)
            conectados.RemoveAll(c => c.Cliente == cliente);
        cliente.Close();
        Console.WriteLine($"[gateway {gateway}] conexão encerrada");
    }

    // sonda | desconecta | METODO URL [json]
    static void LerEntrada()
    {
        string? linha;
        while ((linha = Console.ReadLine()) != null)
        {
            var partes = linha.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 1 && partes[0] == "desconecta")
            {
                lock (conectados)
                    conectados.ForEach(c => c.Cliente.Close());
                continue;
            }
            JsonObject transacao;
            if (partes.Length == 1 && partes[0] == "sonda")
                transacao = new JsonObject { ["CodigoTransacao"] = "SondaConexaoAtiva", ["JsonEnvio"] = "TESTE PORTA" };
            else if (partes.Length >= 2 && Uri.TryCreate(partes[1], UriKind.Absolute, out var url))
                transacao = new JsonObject
                {
                    ["Token"] = Guid.NewGuid().ToString("N"),
                    ["CodigoTransacao"] = url.Segments.Last(),
                    ["Url"] = partes[1],
                    ["MetodoRequisicao"] = partes[0].ToUpperInvariant(),
                    ["JsonEnvio"] = partes.Length == 3 ? partes[2] : null
                };
            else
            {
                Console.WriteLine("comandos: sonda | desconecta | METODO URL [json]");
                continue;
            }
            lock (conectados)
                foreach (var conexao in conectados)
                {
                    transacao["IdEstabelecimento"] = conexao.IdEstabelecimento;
                    lock (conexao.Escritor)
                        conexao.Escritor.WriteLine(Encrypt(transacao.ToJsonString(Resposta.Legivel)));
                }
        }
    }

    static byte[] Chave()
    {
        var hoje = DateTime.Today;
        var chave = (hoje - new DateTime(2017, 1, 11)).Days + "KEY_SECRET_PLACEHOLDER" + (hoje - new DateTime(2019, 11, 26)).Days;
        return MD5.HashData(Encoding.UTF8.GetBytes(chave));
    }

    static string Encrypt(string texto)
    {
        using var aes = Aes.Create();
        aes.Key = Chave();
        return Convert.ToBase64String(aes.EncryptEcb(Encoding.UTF8.GetBytes(texto), PaddingMode.PKCS7));
    }

    static string Decrypt(string texto)
    {
        using var aes = Aes.Create();
        aes.Key = Chave();
        return Encoding.UTF8.GetString(aes.DecryptEcb(Convert.FromBase64String(texto), PaddingMode.PKCS7));
    }
}
