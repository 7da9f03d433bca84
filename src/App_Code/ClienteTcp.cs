/*
 * Keeps a persistent TCP link to one gateway and runs the web-service requests that the gateway
 * relays, using the local certificate. IniciarClienteTcp connects, retrying every five seconds,
 * sends an encrypted IniciarConexao handshake and starts a background thread running
 * RecebeMensagens. That thread reads one encrypted JSON TransacaoTcp per line, answers forwarded
 * requests through DespachanteDto on the same writer, and colours a status picture box yellow,
 * green or red. Conectado is shared between threads: OnApplicationExit clears it before closing
 * the streams, so the reader can tell a shutdown from a dropped gateway and reconnects only after
 * a drop.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ComunicadorA1.Entities;
using Newtonsoft.Json;
using ComunicadorA1.DTO;
using Newtonsoft.Json.Linq;

namespace ComunicadorA1.App_Code
{
    public class ClienteTcp
    {
        /// <summary>
        /// True from connect until shutdown or a rejected handshake; the receive loop runs while it
        /// holds.
        /// </summary>
        public bool Conectado { get; set; }
        /// <summary>
        /// Written by the connecting thread for the handshake, then by the receive thread for
        /// replies.
        /// </summary>
        StreamWriter stwEnviador;
        StreamReader strReceptor;
        TcpClient tcpClient;
        private Thread MensagemThread { get; set; }
        private readonly Gateway _gateway;
        private readonly X509Certificate2 _certificado;
        private readonly int _idEstabelecimento;
        private readonly MdiForm _mdiForm;
        /// <summary>
        /// Token sent with the handshake and passed to every log entry of this client.
        /// </summary>
        private readonly string tokenvazio = Util.Encrypt("$renave$");
        private PictureBox _pictureBox;

        public ClienteTcp(Gateway gateway, X509Certificate2 certificado, int idEstabelecimento, MdiForm mdiForm, ref PictureBox pictureBox)
        {
            _gateway = gateway;
            _certificado = certificado;
            _mdiForm = mdiForm;
            _idEstabelecimento = idEstabelecimento;
            _pictureBox = pictureBox;
        }

        /// <summary>
        /// Returns once a connection attempt succeeds, or at once if Porta is not positive, leaving
        /// the client unconnected.
        /// </summary>
        public void IniciarClienteTcp()
        {
            while (true)
            {
                try
                {
                    if (_gateway.Porta > 0)
                    {
                        tcpClient = new TcpClient();
                        tcpClient.Connect(_gateway.Ip, _gateway.Porta);
                        // Set before the receive thread starts, so its loop condition is already
                        // true.
                        Conectado = true;
                        stwEnviador = new StreamWriter(tcpClient.GetStream());

                        // The handshake payload carries idSessao -1 and the certificate serial
                        // number.
                        JObject jsonEnvio = new JObject
                        {
                            { "idSessao", -1 },
                            { "SerialNumber", _certificado.SerialNumber }
                        };

                        TransacaoTcp transacao = new TransacaoTcp
                        {
                            Token = tokenvazio,
                            IdEstabelecimento = _idEstabelecimento,
                            CodigoTransacao = "IniciarConexao",
                            Url = null,
                            MetodoRequisicao = null,
                            JsonEnvio = JsonConvert.SerializeObject(jsonEnvio)
                        };
                        Util.GravaLog(tokenvazio, "ClienteTcp.cs", "IniciarClienteTcp", "Iniciar Cliente Tcp", string.Format("Connect {0}:{1}", _gateway.Ip, _gateway.Porta), false, true, _idEstabelecimento.ToString(), null, null, JsonConvert.SerializeObject(transacao));
                        // The whole serialized transaction is encrypted and sent as one line; the
                        // receiver splits messages on line breaks.
                        stwEnviador.WriteLine(Util.Encrypt(JsonConvert.SerializeObject(transacao)));
                        stwEnviador.Flush();
                        // Reading happens on its own thread, so this method returns while the
                        // connection stays open.
                        MensagemThread = new Thread(new ThreadStart(RecebeMensagens));
                        MensagemThread.Start();
                    }
                    return;
                }
                catch(Exception ex)
                {
                    tcpClient.Close();
                    Util.GravaLog(tokenvazio, "ClienteTcp.cs", "IniciarClienteTcp", "Exception Iniciar Cliente Tcp", string.Format("Connect {0}:{1}", _gateway.Ip, _gateway.Porta), true, false, _idEstabelecimento.ToString(), null, null, ex.Message);
                    // Waits five seconds before the next attempt; the loop retries without limit.
                    Thread.Sleep(5000);
                }
            }
        }
        /// <summary>
        /// Runs on the receive thread until Conectado is false, a handshake is rejected or the
        /// stream fails.
        /// </summary>
        private void RecebeMensagens()
        {
            string msg;
            try
            {
                strReceptor = new StreamReader(tcpClient.GetStream());
                while (Conectado)
                {
                    msg = strReceptor.ReadLine();
                    msg = Util.Decrypt(msg);
                    // Yellow while a message is handled; green once it is done, red on rejection
                    // or disconnect.
                    _mdiForm.AtualizaPictureBox(ref _pictureBox, "Amarela");
                    TransacaoTcp transacaoRecebida = JsonConvert.DeserializeObject<TransacaoTcp>(msg);
                    if (transacaoRecebida.CodigoTransacao == "IniciarConexao")
                    {
                        // A handshake reply whose JsonRetorno contains "Erro" closes the link and
                        // ends the thread without reconnecting, because it returns from inside the
                        // try.
                        if (!transacaoRecebida.JsonRetorno.Contains("Erro"))
                        {
                            Util.GravaLog(tokenvazio, "ClienteTcp.cs", "RecebeMensagens", "IniciarConexao", "idEstabelecimento " + _idEstabelecimento.ToString(), false, true, _idEstabelecimento.ToString(), null, null, msg);
                            _mdiForm.AtualizaPictureBox(ref _pictureBox, "Verde");
                        }
                        else
                        {
                            Util.GravaLog(tokenvazio, "ClienteTcp.cs", "RecebeMensagens", "IniciarConexao", "idEstabelecimento " + _idEstabelecimento.ToString(), true, false, _idEstabelecimento.ToString(), null, null, msg);
                            Conectado = false;
                            tcpClient.Close();
                            _mdiForm.AtualizaPictureBox(ref _pictureBox, "Vermelha");
                            return;
                        }
                    }
                    else if (transacaoRecebida.CodigoTransacao == "SondaConexaoAtiva")
                    {
                        _mdiForm.AtualizaPictureBox(ref _pictureBox, "Amarela");
                        // Probes get no reply; only those whose JsonEnvio contains "TESTE PORTA"
                        // are logged and turn the box green, others leave it yellow.
                        if (transacaoRecebida.JsonEnvio.Contains("TESTE PORTA"))
                        {
                            Util.GravaLog(tokenvazio, "ClienteTcp.cs", "RecebeMensagens", "SondaConexaoAtiva", "idEstabelecimento " + _idEstabelecimento.ToString(), false, true, _idEstabelecimento.ToString(), null, null, msg);
                            _mdiForm.AtualizaPictureBox(ref _pictureBox, "Verde");
                        }
                    }
                    else
                    {
                        string wsRetorno = "";
                        string idTransacao = "";
                        var dtoDespachante = new DespachanteDto();
                        TransacaoTcp transacao;
                        try
                        {
                            // Any other code is a request to run against the web service; an
                            // IdProcesso of 0 or null becomes "" (Nullable ToString gives "" for
                            // null), while 57 becomes "57".
                            wsRetorno = dtoDespachante.ComunicadorDTO(_idEstabelecimento.ToString(), _certificado, transacaoRecebida.CodigoTransacao, transacaoRecebida.Url, transacaoRecebida.MetodoRequisicao, transacaoRecebida.JsonEnvio, transacaoRecebida.Token, transacaoRecebida.IdProcesso == 0 ? "" : transacaoRecebida.IdProcesso.ToString(), transacaoRecebida.Placa, transacaoRecebida.IdSessao, out idTransacao);
                        }
                        catch (Exception ex)
                        {
                            // A failed call still gets a reply: the error text goes back as
                            // JsonRetorno.
                            wsRetorno = ex.Message;
                        }
                        // The reply echoes token, ids, code, URL, method and payload, and adds the
                        // transaction id and the result.
                        transacao = new TransacaoTcp
                        {
                            Token = transacaoRecebida.Token,
                            IdEstabelecimento = transacaoRecebida.IdEstabelecimento,
                            IdProcesso = transacaoRecebida.IdProcesso,
                            CodigoTransacao = transacaoRecebida.CodigoTransacao,
                            Url = transacaoRecebida.Url,
                            MetodoRequisicao = transacaoRecebida.MetodoRequisicao,
                            JsonEnvio = transacaoRecebida.JsonEnvio,
                            IdTransacao = idTransacao,
                            JsonRetorno = wsRetorno
                        };
                        _mdiForm.AtualizaPictureBox(ref _pictureBox, "Verde");
                        stwEnviador.WriteLine(Util.Encrypt(JsonConvert.SerializeObject(transacao)));
                        stwEnviador.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                // Fechado por OnApplicationExit: não é o gateway que desconectou.
                if (!Conectado)
                    return;
                // A failure while connected is treated as a gateway disconnect: close, mark red,
                // wait five seconds and reconnect; the new connection starts its own receive
                // thread and this one ends.
                tcpClient.Close();
                Util.GravaLog(tokenvazio, "ClienteTcp.cs", "RecebeMensagens", "Exception", "idEstabelecimento " + _idEstabelecimento.ToString(), true, false, _idEstabelecimento.ToString(), null, null, "Gateway desconectou: " + ex.Message);
                _mdiForm.AtualizaPictureBox(ref _pictureBox, "Vermelha");
                Thread.Sleep(5000);
                IniciarClienteTcp();
            }
        }
        /// <summary>
        /// Clears Conectado before closing, so the read blocked in RecebeMensagens fails into its
        /// catch and returns without reconnecting.
        /// </summary>
        public void OnApplicationExit(object sender, EventArgs e)
        {
            if (Conectado)
            {
                Conectado = false;
                stwEnviador.Close();
                strReceptor.Close();
                tcpClient.Close();
            }
        }
    }
}
