using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using ComunicadorA1;
using ComunicadorA1.App_Code;
using ComunicadorA1.Entities;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComunicadorA1.Tests
{
    // Roda contra os stand-ins de stubs/ (stubs/setup e stubs/start), sob Xvfb.
    public class TarefasTests
    {
        const string UrlEstoques = "https://renave-api.local-vendor.example/api/estoques";

        [Fact]
        public void BaixaOAtualizadorQuandoFalta()
        {
            string path = Path.Combine(Application.StartupPath, "Atualizador.exe");
            File.Delete(path);
            Limitado(() =>
            {
                using (var frmAbertura = new FrmAbertura())
                    typeof(FrmAbertura).GetMethod("BaixarAtualizador", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(frmAbertura, null);
            });
            // The first two bytes must be MZ, the header of a Windows executable, so decoded bytes
            // were written and not base64 text.
            Assert.Equal("MZ", new string(File.ReadAllBytes(path).Take(2).Select(b => (char)b).ToArray()));
        }

        [Fact]
        public void ValidaOsCertificadosNoRenave()
        {
            // Certificado picks by CN prefix: the first matches a CN of the form NOME:CNPJ, while
            // the second has no CNPJ part and is refused with 403.
            var autorizado = new CertificadoLojista { Certificado = Certificado("LOJA TESTE LTDA") };
            var recusado = new CertificadoLojista { Certificado = Certificado("LOJA SEM CNPJ") };
            Limitado(() =>
            {
                new ClienteRenave(autorizado).IniciarClienteRenave();
                new ClienteRenave(recusado).IniciarClienteRenave();
            });

            Assert.Equal("11222333000181", autorizado.CnpjEstabelecimento);
            Assert.Equal("LOJA TESTE LTDA", autorizado.NomeEstabelecimento);
            Assert.Equal("CERTIFICADO AUTORIZADO RENAVE", autorizado.MensagemRetornoRenave);
            Assert.Equal(2, autorizado.ListaGateway.Count);
            // Expects the gateway with fewer users to come first.
            Assert.True(autorizado.ListaGateway[0].QuantidadeUsuarios < autorizado.ListaGateway[1].QuantidadeUsuarios);

            Assert.StartsWith("[WSRenave] O certificado utilizado não está autorizado", recusado.MensagemRetornoRenave);
            // A refused certificate keeps a null ListaGateway, which is what stops MdiForm from
            // starting any gateway for it.
            Assert.Null(recusado.ListaGateway);
        }

        [Fact]
        public void RepassaAoRenaveOQueOGatewayPede()
        {
            using (var gateway = new GatewayDeTeste())
            {
                var resposta = gateway.Conecta("{\"Mensagem\":\"ok\"}");
                Assert.Equal("IniciarConexao", resposta.CodigoTransacao);
                Espera(() => gateway.Luz.BackColor == Color.LimeGreen);

                // Pede writes one request and reads the next line, so answers are matched to
                // requests by order.
                var entrada = gateway.Pede("POST", UrlEstoques, "{\"placa\":\"TST1A23\"}");
                Assert.Contains("\"placa\":\"TST1A23\"", entrada.JsonRetorno);
                Assert.False(string.IsNullOrEmpty(entrada.IdTransacao));

                var recusa = gateway.Pede("POST", UrlEstoques, "{\"chassi\":\"9BW\"}");
                Assert.StartsWith("[WSRenave]" + Environment.NewLine + "Placa não informada.", recusa.JsonRetorno);
                Assert.False(string.IsNullOrEmpty(recusa.IdTransacao));
                Assert.Equal(Color.LimeGreen, gateway.Luz.BackColor);

                // Ao sair do programa a leitura interrompida não é um gateway que desconectou.
                gateway.Cliente.OnApplicationExit(null, EventArgs.Empty);
                // Reconectou waits 7 s, the 5 s reconnect delay plus 2 s of margin, for a new
                // connection on the same listener.
                Assert.False(gateway.Reconectou(), "reconectou depois de fechado");
            }
        }

        [Fact]
        public void GatewayQueRecusaAConexaoApagaALuz()
        {
            using (var gateway = new GatewayDeTeste())
            {
                // An Erro in the reply to IniciarConexao is a refusal: the light turns red and
                // Conectado turns false.
                gateway.Conecta("{\"Erro\":\"Estabelecimento recusado\"}");
                Espera(() => gateway.Luz.BackColor == Color.Red);
                Espera(() => !gateway.Cliente.Conectado);
            }
        }

        [Fact]
        public void ProcedureDesconhecidaLancaOTituloEODetalhe()
        {
            var dao = new ManutencaoDao(Util.Encrypt("$renave$"));
            var parametros = new Dictionary<string, object>();
            Limitado(() =>
            {
                var erro = Assert.Throws<InvalidOperationException>(() => dao.ExecutarProcedure("stp_Inexistente", parametros));
                Assert.StartsWith("Procedure desconhecida - A procedure stp_Inexistente não existe.logIdRastreabilidade: ", erro.Message);
                erro = Assert.Throws<InvalidOperationException>(() => dao.ExecutarProcedureList<Gateway>("stp_Inexistente", parametros));
                Assert.StartsWith("Procedure desconhecida - A procedure stp_Inexistente não existe.logIdRastreabilidade: ", erro.Message);
            });
        }

        [Fact]
        public void GravaOLogNoArquivoENaApi()
        {
            string arquivo = Path.Combine(Application.StartupPath, "LOG", "Log_" + DateTime.Today.ToString("yyyyMMdd") + ".log");
            string texto = "teste " + Guid.NewGuid();
            // Deleting the LOG folder first lets Assert.Single prove that one GravaLog call
            // appends exactly one line.
            if (Directory.Exists(Path.GetDirectoryName(arquivo)))
                Directory.Delete(Path.GetDirectoryName(arquivo), true);

            Limitado(() => Util.GravaLog(null, "TarefasTests.cs", "GravaOLogNoArquivoENaApi", "Teste", "chave", false, true, null, null, null, texto));

            var linha = Assert.Single(File.ReadAllLines(arquivo));
            // Each argument fills one pipe-separated field in order, and the nulls become empty
            // fields.
            Assert.EndsWith("|TarefasTests.cs|GravaOLogNoArquivoENaApi|Teste|chave|False|True||||" + texto, linha);
            // O que o stand-in da API de estoque imprime (stubs/start).
            Assert.Contains("\"@Texto\":\"" + texto + "\"", File.ReadAllText("/tmp/comunicador-stubs/saida.log"));
        }

        [Fact]
        public void SelecionaOsCertificadosDoLojista()
        {
            // A private static method, so it is invoked with no target; the test expects the
            // certificate without a CNPJ to be listed too.
            Limitado(() => typeof(FrmAbertura).GetMethod("SelecionaCertificadosValidos", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            var assuntos = ConfiguracaoSistema.CertificadosLojista.Select(c => c.Certificado.Subject).ToList();
            Assert.Contains("CN=LOJA TESTE LTDA:11222333000181", assuntos);
            Assert.Contains("CN=LOJA SEM CNPJ", assuntos);
        }

        [Fact]
        public void JanelaMostraOCertificadoEConectaOsGatewaysQuandoAValidacaoTermina()
        {
            using (var gateway = new GatewayDeTeste())
            {
                var certificado = new CertificadoLojista { Certificado = Certificado("LOJA TESTE LTDA"), NomeEstabelecimento = "LOJA TESTE LTDA" };
                ConfiguracaoSistema.CertificadosLojista = new List<CertificadoLojista> { certificado };
                var atualiza = typeof(MdiForm).GetMethod("AtualizaCertificados", BindingFlags.NonPublic | BindingFlags.Instance);
                // On this first pass ListaGateway is still null, so only the label is made and no
                // gateway starts.
                atualiza.Invoke(gateway.MdiForm, new object[] { null, EventArgs.Empty });

                certificado.CnpjEstabelecimento = "11222333000181";
                certificado.MensagemRetornoRenave = "CERTIFICADO AUTORIZADO RENAVE";
                certificado.ListaGateway = new List<Gateway> { gateway.Gateway };
                // The second pass, with the fields filled as after validation, must start the
                // ClienteTcp whose first message Aceita reads, and rewrite the same label.
                atualiza.Invoke(gateway.MdiForm, new object[] { null, EventArgs.Empty });

                Assert.Equal("IniciarConexao", gateway.Aceita("{}").CodigoTransacao);
                Assert.Contains("LOJA TESTE LTDA - CNPJ: 11222333000181 - CERTIFICADO AUTORIZADO RENAVE", Textos(gateway.MdiForm));
            }
        }

        /// <summary>
        /// Collects every descendant's Text depth first, each child before its own children.
        /// </summary>
        static IEnumerable<string> Textos(Control controle) =>
            controle.Controls.Cast<Control>().SelectMany(filho => Textos(filho).Prepend(filho.Text));

        // O gateway, do outro lado do ClienteTcp de uma MdiForm.
        class GatewayDeTeste : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which the constructor copies into
            /// Gateway.Porta so ClienteTcp dials this listener.
            /// </summary>
            readonly TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 0);
            TcpClient conexao;
            StreamReader leitor;
            StreamWriter escritor;
            public readonly Gateway Gateway = new Gateway { Ip = "127.0.0.1", IdEstabelecimento = 1 };
            public readonly MdiForm MdiForm = new MdiForm();
            /// <summary>
            /// A field, so it can be passed by ref to ClienteTcp and its BackColor read later.
            /// </summary>
            public PictureBox Luz = new PictureBox();
            public ClienteTcp Cliente;

            public GatewayDeTeste()
            {
                ouvinte.Start();
                Gateway.Porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            }

            public TransacaoTcp Conecta(string jsonRetorno)
            {
                Cliente = new ClienteTcp(Gateway, Certificado("LOJA TESTE LTDA"), 1, MdiForm, ref Luz);
                new Thread(Cliente.IniciarClienteTcp) { IsBackground = true }.Start();
                return Aceita(jsonRetorno);
            }

            public TransacaoTcp Aceita(string jsonRetorno)
            {
                var aceita = ouvinte.AcceptTcpClientAsync();
                // Waits up to 30 s for the client; the 30 s ReceiveTimeout fails a read from a
                // silent client instead of blocking.
                Assert.True(aceita.Wait(30000), "o ClienteTcp não conectou");
                conexao = aceita.Result;
                conexao.ReceiveTimeout = 30000;
                leitor = new StreamReader(conexao.GetStream());
                escritor = new StreamWriter(conexao.GetStream()) { AutoFlush = true };
                // The first line is the client's IniciarConexao, sent back with only JsonRetorno
                // changed, which decides acceptance or refusal.
                var inicio = Recebe();
                inicio.JsonRetorno = jsonRetorno;
                Envia(inicio);
                return inicio;
            }

            public TransacaoTcp Pede(string metodo, string url, string jsonEnvio)
            {
                Envia(new TransacaoTcp { Token = "teste", IdEstabelecimento = 1, CodigoTransacao = "estoques", Url = url, MetodoRequisicao = metodo, JsonEnvio = jsonEnvio });
                return Recebe();
            }

            // O ClienteTcp reconecta 5 s depois de perder a conexão.
            public bool Reconectou() => ouvinte.AcceptTcpClientAsync().Wait(7000);

            /// <summary>
            /// One line per message, holding Util.Encrypt of the JSON; Recebe undoes it with
            /// Util.Decrypt.
            /// </summary>
            void Envia(TransacaoTcp transacao) => escritor.WriteLine(Util.Encrypt(JsonConvert.SerializeObject(transacao)));

            TransacaoTcp Recebe() => JsonConvert.DeserializeObject<TransacaoTcp>(Util.Decrypt(leitor.ReadLine()));

            public void Dispose()
            {
                // Porta 0: o ClienteTcp não reconecta depois de fechado.
                Gateway.Porta = 0;
                // The null checks cover tests that never connected.
                Cliente?.OnApplicationExit(null, EventArgs.Empty);
                conexao?.Close();
                ouvinte.Stop();
                MdiForm.Dispose();
            }
        }

        static X509Certificate2 Certificado(string nome)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // First throws if no certificate in the current user's personal store has a subject
            // starting with CN= and the name.
            return store.Certificates.Cast<X509Certificate2>().First(c => c.Subject.StartsWith("CN=" + nome));
        }

        // Uma caixa de aviso ou um socket parado fazem o teste falhar em vez de travar.
        static void Limitado(Action acao)
        {
            Exception erro = null;
            // An exception on the worker is rethrown on the test thread inside
            // TargetInvocationException; STA is set because WinForms dialogs need it.
            var thread = new Thread(() => { try { acao(); } catch (Exception ex) { erro = ex; } }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A thread still running after 60 s fails the test; being a background thread, it does
            // not hold the process open.
            Assert.True(thread.Join(60000), "não terminou: uma caixa de aviso aberta?");
            if (erro != null)
                throw new TargetInvocationException(erro);
        }

        static void Espera(Func<bool> condicao)
        {
            // At most 300 checks 100 ms apart, about 30 s, then a last check in Assert.True so a
            // timeout fails the test.
            for (int i = 0; i < 300 && !condicao(); i++)
                Thread.Sleep(100);
            Assert.True(condicao());
        }
    }
}
