/*
 * Sends a named stored procedure and its parameters, together with the token, as one JSON POST to
 * the ManutencaoDAO endpoint under the base address from Util. ExecutarProcedure discards the
 * reply, and ExecutarProcedureList reads it back as a list. Both methods build the same
 * ParametroAPI body, write it to the request stream and then request the response, so an HTTP
 * error status surfaces from GetResponse as a WebException. That handler turns an error body that
 * parses as ErroRenave into a "titulo - detalhe" message, passes a longer diagnostic text to
 * Util.GravaLog, and rethrows as InvalidOperationException. Any other failure takes the same
 * log-and-rethrow path with only the exception message.
 */
using ComunicadorA1.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace ComunicadorA1
{
    public class ManutencaoDao
    {
        /// <summary>
        /// Sent in every request body; it stays null when the instance comes from the parameterless
        /// constructor or gets a null or empty string, and it cannot change after construction.
        /// </summary>
        private readonly string token;
        public ManutencaoDao(string token)
        {
            // A null or empty argument is not stored, so the field keeps null rather than holding
            // an empty string.
            if (!string.IsNullOrEmpty(token))
            {
                this.token = token;
            }
        }

        /// <summary>
        /// Leaves token null, so calls from this instance reach the endpoint and Util.GravaLog
        /// without a token.
        /// </summary>
        public ManutencaoDao()
        {
        }
        /// <summary>
        /// Returns nothing on success; a caller learns of failure only through the
        /// InvalidOperationException thrown from either catch block, whose message is the short
        /// text built there.
        /// </summary>
        public void ExecutarProcedure(string nomeProcedure, Dictionary<string, object> parametros)
        {
            // The dictionary is passed through unchanged, and the property names of ParametroAPI
            // decide the JSON keys the endpoint receives.
            var jsonData = new ParametroAPI
            {
                Token = token,
                NomeStoredProcedure = nomeProcedure,
                parametros = parametros,
            };

            try
            {
                // Each call creates its own request. A bad base address makes new Uri throw a
                // UriFormatException, which lands in the general handler. A failure with no reply,
                // such as a name resolution error, arrives as a WebException without Response.
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri($"{Util.BaseAddressStokeApi()}/ManutencaoDAO"));
                httpWebRequest.ContentType = "application/json";

                httpWebRequest.Method = "POST";
                httpWebRequest.KeepAlive = true;

                // Disposing the writer closes the request stream, so the whole body is written
                // before the response is requested.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(jsonData);
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }

                // GetResponse throws WebException for an error status such as 404 or 500, so
                // reaching this block means success; the body is opened and disposed without being
                // read.
                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                using (var responseStream = httpResponse.GetResponseStream())
                using (var reader = new StreamReader(responseStream))
                {
                }
            }
            catch (WebException ex)
            {
                // Two texts are built in parallel. The log text starts with the transport message
                // and gains the status and raw body. objRetornoErro holds the shorter text thrown
                // to the caller.
                var errorResponseDetails = new StringBuilder(ex.Message);
                string erroApi = "";
                string objRetornoErro = "";
                if (ex.Response != null)
                {
                    using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        erroApi = reader.ReadToEnd();
                        // StatusCode is formatted as its enum name, so a 404 reply appends "
                        // errorResponse.StatusCode: NotFound".
                        errorResponseDetails.Append(string.Format(" errorResponse.StatusCode: {0}", errorResponse.StatusCode));
                        if (!string.IsNullOrEmpty(erroApi))
                        {
                            errorResponseDetails.Append(" API Stok-e: " + erroApi);
                            // A body shaped like ErroRenave; one that is not JSON (an HTML error
                            // page) is only logged, and the transport message is thrown.
                            try
                            {
                                var erro = JsonConvert.DeserializeObject<ErroRenave>(erroApi);
                                // A title "Placa inválida" and detail "não encontrada" give
                                // "Placa inválida - não encontrada".
                                objRetornoErro = string.Format("{0} - {1}", erro.titulo, erro.detalhe);
                                // The trace id is appended only when present, e.g. "Placa inválida
                                // - não encontrada.logIdRastreabilidade: 42".
                                if (!string.IsNullOrEmpty(erro.logIdRastreabilidade))
                                {
                                    objRetornoErro = objRetornoErro + string.Format(".logIdRastreabilidade: {0}", erro.logIdRastreabilidade);
                                }
                            }
                            catch (JsonException)
                            {
                                objRetornoErro = ex.Message;
                            }
                        }
                        else
                        {
                            // With an empty body objRetornoErro is still "", so appending leaves
                            // just the transport message.
                            objRetornoErro += ex.Message;
                        }
                    }
                }
                else
                {
                    objRetornoErro = ex.Message;
                }
                // Only the built text reaches the log, not the stack trace. A failure of the log
                // procedure itself is not logged through it again (GravaLog shows it), or each
                // attempt would start the next until the stack overflows.
                if (nomeProcedure != "stp_Sys_Log_Gravar")
                    Util.GravaLog(
                        token,
                        "DAO/ManutencaoDAO.cs",
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "Tratamento de Erro",
                        nomeProcedure,
                        isErro: true,
                        isLog: false,
                        idEstabelecimento: null,
                        idProcesso: null,
                        placa: null,
                        texto: errorResponseDetails.ToString());
                // The exception thrown here is not caught by the catch (Exception) below, because
                // sibling handlers do not see each other's throws; it reaches the caller with the
                // parsed message.
                throw new InvalidOperationException(objRetornoErro);
            }
            catch (Exception ex)
            {
                // Handles failures other than WebException, such as a serialization error or a
                // malformed URI. The new exception is built from the message text alone, without
                // the inner exception.
                if (nomeProcedure != "stp_Sys_Log_Gravar")
                    Util.GravaLog(
                        token,
                        "DAO/ManutencaoDAO.cs",
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "Tratamento de Erro",
                        nomeProcedure,
                        isErro: true,
                        isLog: false,
                        idEstabelecimento: null,
                        idProcesso: null,
                        placa: null,
                        texto: ex.Message);
                throw new InvalidOperationException(ex.Message);
            }
        }
        /// <summary>
        /// Sends the same request as ExecutarProcedure, but reads the response body whole and
        /// parses it as a JSON array of T.
        /// </summary>
        public List<T> ExecutarProcedureList<T>(string nomeProcedure, Dictionary<string, object> parametros )
        {
            var jsonData = new ParametroAPI
            {
                Token = token,
                NomeStoredProcedure = nomeProcedure,
                parametros = parametros,
            };
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(string.Format("{0}/ManutencaoDAO", Util.BaseAddressStokeApi())));
                httpWebRequest.ContentType = "application/json";

                httpWebRequest.Method = "POST";
                httpWebRequest.KeepAlive = true;

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json = JsonConvert.SerializeObject(jsonData);
                    streamWriter.Write(json);
                    streamWriter.Flush();
                }

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                using (var responseStream = httpResponse.GetResponseStream())
                using (var reader = new StreamReader(responseStream))
                {
                    var jResult = reader.ReadToEnd();
                    // JSON keys map onto T's members. A body of "null" returns null, and a body
                    // that is not an array throws a JsonException, which the general handler below
                    // logs and rethrows.
                    return JsonConvert.DeserializeObject<List<T>>(jResult);
                }

            }
            catch (WebException ex)
            {
                // The log text here opens with the method and procedure names. For a procedure p
                // it reads "ExecutarProcedureList p. ex.Message: " followed by the transport
                // message.
                var errorResponseDetails = new StringBuilder($"{MethodBase.GetCurrentMethod().Name} {nomeProcedure}. ex.Message: {ex.Message}");
                string erroApi = "";
                string objRetornoErro = "";
                if (ex.Response != null)
                {
                    using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                    using (StreamReader reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        erroApi = reader.ReadToEnd();
                        errorResponseDetails.Append(" errorResponse.StatusCode: " + errorResponse.StatusCode.ToString());
                        // As in ExecutarProcedure, an empty or non-JSON error body falls back to
                        // the transport message, so the thrown exception is never without text.
                        if (!string.IsNullOrEmpty(erroApi))
                        {
                            errorResponseDetails.Append(" API Stok-e: " + erroApi);
                            try
                            {
                                var erro = JsonConvert.DeserializeObject<ErroRenave>(erroApi);
                                objRetornoErro = string.Format("{0} - {1}", erro.titulo, erro.detalhe);
                                if (!string.IsNullOrEmpty(erro.logIdRastreabilidade))
                                {
                                    objRetornoErro = objRetornoErro + string.Format(".logIdRastreabilidade: {0}", erro.logIdRastreabilidade);
                                }
                            }
                            catch (JsonException)
                            {
                                objRetornoErro = ex.Message;
                            }
                        }
                        else
                        {
                            objRetornoErro = ex.Message;
                        }
                    }
                }
                else { objRetornoErro = ex.Message; }
                // Util.GravaLog receives the full diagnostic text, including status and raw body,
                // while the caller receives only objRetornoErro.
                Util.GravaLog(
                    token: token,
                    arquivo: "DAO/ManutencaoDAOGenerico.cs",
                    metodo: MethodBase.GetCurrentMethod().Name,
                    escopo: "Tratamento de erro",
                    chave: nomeProcedure, 
                    isErro: true,
                    isLog: false,
                    idEstabelecimento: null,
                    idProcesso: null,
                    placa: null,
                    texto: errorResponseDetails.ToString());
                throw new InvalidOperationException(objRetornoErro);
            }
            catch (Exception ex)
            {
                // This handler also catches JSON errors from parsing a successful body, so a reply
                // of the wrong shape reaches the caller as InvalidOperationException carrying the
                // parser's message.
                Util.GravaLog(
                    token: token,
                    arquivo: "DAO/ManutencaoDAOGenerico.cs",
                    metodo: MethodBase.GetCurrentMethod().Name,
                    escopo: "Tratamento de Erro",
                    chave: nomeProcedure,
                    isErro: true,
                    isLog: false,
                    idEstabelecimento: null,
                    idProcesso: null,
                    placa: null,
                    texto: ex.Message);
                throw new InvalidOperationException(ex.Message);
            }
        }

    }
}
