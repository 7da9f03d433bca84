/*
 * Performs one HTTPS call to the web service with a client certificate, records it through
 * Util.GravaTransacao and hands back the response body and the recorded transaction id. Every
 * failure is recorded too and rethrown as InvalidOperationException whose message is meant for
 * display: fixed text for 401 and 403, a formatted ErroRenave body when one parses, or the raw or
 * fallback text otherwise. SerializeErroRenave builds that formatted text.
 */
using ComunicadorA1.Entities;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace ComunicadorA1.DTO
{
    public class DespachanteDto
    {
        /// <summary>
        /// Returns the response body; IdTransacao is assigned from the recorded transaction before
        /// the return and before each throw.
        /// </summary>
        public string ComunicadorDTO(string idEstabelecimento, System.Security.Cryptography.X509Certificates.X509Certificate2 Certificado, string TipoTransacao, string Url, string Metodo, string JsonEnvio, string Token, string IdProcesso, string Placa, string IdSessao, out string IdTransacao)
        {
            int i = 1;
            if (string.IsNullOrEmpty(Token))
                i++;
            StackTrace stackTrace = new StackTrace(true);
            StackFrame stackFrame = stackTrace.GetFrame(i);
            string fileName = stackFrame.GetMethod().Name;
            string strLogFile = Path.GetFileName(stackFrame.GetFileName()) + ", Linha: " + stackFrame.GetFileLineNumber().ToString();
            try
            { 
                var httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(Url));

                // These ServicePointManager settings are process-wide, so every request in the
                // application uses the configured TLS version.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = ConfiguracaoSistema.VersaoTls;
                httpRequest.ClientCertificates.Add(Certificado);
                // Uma conexão mantida aberta guarda o certificado do seu handshake TLS: uma por certificado.
                httpRequest.ConnectionGroupName = Certificado.Thumbprint;
                httpRequest.Method = Metodo;
                httpRequest.KeepAlive = true;
                httpRequest.ContentType = "application/json";
                // Only POST with a non-empty payload writes a body; GET and other methods send
                // none.
                if (Metodo == "POST" && !string.IsNullOrEmpty(JsonEnvio))
                {
                    using (var streamWriter = new StreamWriter(httpRequest.GetRequestStream()))
                    {
                        streamWriter.Write(JsonEnvio);
                        streamWriter.Flush();
                    }
                }

                using (var httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                {
                    using (var stream = httpResponse.GetResponseStream())
                    {
                        using (var streamReader = new StreamReader(stream))
                        {
                            var result = streamReader.ReadToEnd();

                            // The HTTP status name, such as "OK", is recorded with the payload
                            // (null stored as "") and the response body.
                            IdTransacao = Util.GravaTransacao(Token, TipoTransacao, httpResponse.StatusCode.ToString(), JsonEnvio ?? "", result, idEstabelecimento, Placa, IdSessao);
                            return result;
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // LogError collects diagnostic text that is used only when no display message
                // results.
                StringBuilder LogError = new StringBuilder(System.Reflection.MethodBase.GetCurrentMethod().Name + ". ex.Message: " + ex.Message);      
                string wsRenave = "";
                string msg = "";
                if (ex.Response != null)
                {
                    using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                    {
                        using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            wsRenave = reader.ReadToEnd();
                            LogError.Append(" errorResponse.StatusCode: " + errorResponse.StatusCode.ToString());
                            // 401 and 403 map to the same fixed message; the body is read but not
                            // parsed.
                            if (errorResponse.StatusCode.ToString() == "Unauthorized")
                            {
                                msg = "[WSRenave] O certificado utilizado não está autorizado para operar o RENAVE. É necessário validar o certificado no site do Credencia: https://credencia.estaleiro.serpro.gov.br/";
                            }
                            else if (errorResponse.StatusCode.ToString() == "Forbidden")
                            {
                                msg = "[WSRenave] O certificado utilizado não está autorizado para operar o RENAVE. É necessário validar o certificado no site do Credencia: https://credencia.estaleiro.serpro.gov.br/";
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(wsRenave))
                                {
                                    LogError.Append(" wsRenave: " + wsRenave);
                                    try
                                    {
                                        // Parse failures, including a body that deserializes to
                                        // null, fall back to the raw body text.
                                        ErroRenave wsRenaveErro = JsonConvert.DeserializeObject<ErroRenave>(wsRenave);
                                        msg = SerializeErroRenave(wsRenaveErro, ex.Message);
                                    } catch (Exception)
                                    {
                                        msg = wsRenave;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                    msg = "[WSRenave - " +System.Reflection.MethodBase.GetCurrentMethod().Name + "] " + ex.Message;
                // Without a response the message is "[WSRenave - ComunicadorDTO] " plus the
                // exception text. An empty msg arises when a non-401/403 error response has an
                // empty body; then the LogError details are used.
                if (msg.Trim() == "")
                    msg = LogError.ToString();
                IdTransacao = Util.GravaTransacao(Token, TipoTransacao, "WebException", JsonEnvio ?? "", msg, idEstabelecimento, Placa, IdSessao);
                // Thrown from inside a catch clause, so the general catch below neither wraps nor
                // records it a second time.
                throw new InvalidOperationException(msg);
            }
            catch (Exception ex)
            {
                // Non-HTTP failures, such as an invalid Url, are recorded with status "Exception".
                IdTransacao = Util.GravaTransacao(Token, TipoTransacao, "Exception", JsonEnvio ?? "", ex.Message, idEstabelecimento, Placa, IdSessao);
                throw new InvalidOperationException(ex.Message);
            }
        }

        /// <summary>
        /// Starts with "[WSRenave]" and adds each non-empty part on its own line with a label and
        /// trailing period: titulo "T" and mensagem "M" give "[WSRenave]", "Título: T." and
        /// "Mensagem: M." on three lines; dataHora is not used.
        /// </summary>
        public string SerializeErroRenave(ErroRenave erro, string mensagem)
        {
            StringBuilder retorno = new StringBuilder();
            retorno.Append("[WSRenave]");
            if (!string.IsNullOrEmpty(erro.mensagemParaUsuarioFinal))
                retorno.Append(Environment.NewLine + erro.mensagemParaUsuarioFinal + ".");
            if (!string.IsNullOrEmpty(erro.titulo))
                retorno.Append(Environment.NewLine + "Título: " + erro.titulo + ".");
            if (!string.IsNullOrEmpty(erro.detalhe))
                retorno.Append(Environment.NewLine + "Detalhe: " + erro.detalhe + ".");
            if (!string.IsNullOrEmpty(mensagem))
                retorno.Append(Environment.NewLine + "Mensagem: " + mensagem + ".");
            if (!string.IsNullOrEmpty(erro.logIdRastreabilidade))
                retorno.Append(Environment.NewLine + " LogIdRastreabilidade: " + erro.logIdRastreabilidade + ".");
            return retorno.ToString();
        }
        }
}
