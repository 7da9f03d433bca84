/*
 * Shared helpers for logging, transaction recording, string encryption and environment-specific
 * API addresses. GravaLog and GravaTransacao both use a token from Encrypt when none is given,
 * then pass named parameters to ManutencaoDao stored procedures. GravaLog reports failures through
 * MensagemErro, while GravaTransacao rethrows them as InvalidOperationException. Encrypt and
 * Decrypt share one key path: Key builds a text from today's date, MD5 hashes it into a 16-byte
 * AES key, and ECB/PKCS7 transforms run with Base64 on the outside. The two BaseAddress methods
 * pick a URL from ConfiguracaoSistema.Ambiente.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ComunicadorA1.Entities;

namespace ComunicadorA1
{
    static class Util
    {
        /// <summary>
        /// Writes a pipe-separated line to the daily log file before touching the database, so the
        /// local record exists even when the procedure call fails. A database failure is not
        /// rethrown: the message goes to MensagemErro, which writes the log file again and shows a
        /// warning box.
        /// </summary>
        public static void GravaLog(string token, string arquivo, string metodo, string escopo, string chave, bool isErro, bool isLog, string idEstabelecimento, string idProcesso, string placa, string texto)
        {
            // A null or empty token is replaced by one encrypted with today's key before the
            // connection is built.
            if (string.IsNullOrEmpty(token))
            {
                token = Util.Encrypt("TOKEN_SECRET_PLACEHOLDER");
            }
            // Fields follow the parameter order with the timestamp first; null arguments leave
            // nothing between their pipes, e.g. "...|True|False|||..." when idEstabelecimento and
            // idProcesso are null.
            WriteLogFile($"{ DateTime.Now:yyyy-MM-dd HH:mm:ss}|{arquivo}|{metodo}|{escopo}|{chave}|{isErro}|{isLog}|{idEstabelecimento}|{idProcesso}|{placa}|{texto}");
            try
            {
                // The project name is fixed; every other value is passed exactly as received,
                // nulls included.
                var parameters = new Dictionary<string, object>
                {
                    { "@Projeto", "ComunicadorA1" },
                    { "@Arquivo", arquivo },
                    { "@Metodo", metodo },
                    { "@Escopo", escopo },
                    { "@Chave", chave },
                    { "@IsErro", isErro },
                    { "@IsLog", isLog },
                    { "@idEstabelecimento", idEstabelecimento },
                    { "@idProcesso", idProcesso },
                    { "@Placa", placa },
                    { "@Texto", texto }
                };
                ManutencaoDao conexao = new ManutencaoDao(token);
                conexao.ExecutarProcedure("stp_Sys_Log_Gravar", parameters);
            }
            catch (ErroExecucaoException erro)
            {
                // When the exception carries a ListaErro, the Mensagem of its first entry is shown
                // instead of the exception text.
                if (erro.ListaErro != null)
                    MensagemErro(erro.ListaErro[0].Mensagem);
                else
                    MensagemErro(erro.Message);
            }            
            catch (Exception erro)
            {
                MensagemErro(erro.Message);
            }            
        }

        /// <summary>
        /// Reverses Encrypt: Base64-decodes the input, derives the same AES key from Key() and
        /// decrypts to UTF-8 text. Key() depends on the current date, so text decrypts here only on
        /// the same calendar day it was encrypted. With any other key the padding check normally
        /// fails with CryptographicException. Input that is not valid Base64 throws FormatException
        /// before any decryption.
        /// </summary>
        public static string Decrypt(string cipherString)
        {
            var key = Util.Key();
            byte[] keyArray;
            var toDecryptArray = Convert.FromBase64String(cipherString);

            using (var hashmd5 = new MD5CryptoServiceProvider())
            {
                // MD5 always yields 16 bytes, so the AES key is 128 bits.
                keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }

            using (var aes = new AesCryptoServiceProvider
            {
                Key = keyArray,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            })
            {

                var cTransform = aes.CreateDecryptor();
                var resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
                aes.Clear();
                return Encoding.UTF8.GetString(resultArray);
            }
        }

        /// <summary>
        /// Inserts a transaction row and returns its IdTransacao only when the procedure yields
        /// exactly one row; a null list, zero rows or several rows give null. Every failure reaches
        /// the caller as InvalidOperationException carrying only the message text.
        /// </summary>
        public static string GravaTransacao(string token, string tipoTransacao, string status, string jsonEnvio, string jsonRetorno, string idEstabelecimento, string placa, string idSessao)
        {
            if (string.IsNullOrEmpty(token))
            {
                token = Util.Encrypt("TOKEN_SECRET_PLACEHOLDER");
            }

            try
            {
                // A null session id is sent as "-1"; the other arguments are passed unchanged,
                // nulls included.
                var parameters = new Dictionary<string, object>
                {
                    { "@idSessao", idSessao ?? "-1" },                
                    { "@TipoTransacao", tipoTransacao },
                    { "@idEstabelecimento", idEstabelecimento },
                    { "@Placa", placa },
                    { "@Status", status },
                    { "@JSONEnvio", jsonEnvio },
                    { "@JSONRetorno", jsonRetorno }
                };
                ManutencaoDao conexao = new ManutencaoDao(token);
                var lista = conexao.ExecutarProcedureList<Transacao>("stp_Est_Transacao_Ins", parameters);
                if (lista != null && lista.Count == 1)
                {
                    return lista[0].IdTransacao;
                }
            }
            catch (ErroExecucaoException erro)
            {
                if (erro.ListaErro != null)
                    throw new InvalidOperationException(erro.ListaErro[0].Mensagem);
                else
                    throw new InvalidOperationException(erro.Message);
            }
            catch (Exception erro)
            {
                throw new InvalidOperationException(erro.Message);
            }
            return null;
        }

        /// <summary>
        /// Builds a one-line error text from the response fields and strips JSON punctuation and
        /// the business-error prefix from it.
        /// </summary>
        public static string MensagemErroDTO(string Titulo, string Detalhe, string LogIdRastreabilidade, string Mensagem)
        {
            string retorno = "";
            // The prefixed form is built only when title, detail or trace id is set; otherwise the
            // raw Mensagem is used, and it must then be non-null for the Replace calls below.
            if (!string.IsNullOrEmpty(Titulo) || !string.IsNullOrEmpty(Detalhe) || !string.IsNullOrEmpty(LogIdRastreabilidade))
            {
                retorno += "[WSRenave] Mensagem: " + Mensagem;
                if (!string.IsNullOrEmpty(Titulo))
                    retorno += " Título: " + Titulo;
                if (!string.IsNullOrEmpty(Detalhe))
                    retorno += " Detalhe: " + Detalhe;
                if (!string.IsNullOrEmpty(LogIdRastreabilidade))
                    retorno += " LogIdRastreabilidade: " + LogIdRastreabilidade;
            }
            else
            {
                retorno = Mensagem;
            }
            
            // Order matters: the phrase with its dash goes before the bare phrase, and the quoted
            // key before the quotes. E.g. Titulo "X" with Mensagem Erro de negócio -
            // {"erro":"abc"} becomes "[WSRenave] Mensagem: abc Título: X".
            retorno = retorno.Replace("Erro de negócio - ", "");
            retorno = retorno.Replace("Erro de negócio", "");
            retorno = retorno.Replace(@"""erro"":", "");
            retorno = retorno.Replace("{", "");
            retorno = retorno.Replace("}", "");
            retorno = retorno.Replace("\"", "");
            return retorno;
        }

        /// <summary>
        /// Returns the API root for the current ConfiguracaoSistema.Ambiente; any value outside the
        /// five handled cases gives null.
        /// </summary>
        public static string BaseAddressWsRenave()
        {
            if (ConfiguracaoSistema.Ambiente == Ambiente.Local)
                return @"https://renave-api.local-vendor.example/api";
            if (ConfiguracaoSistema.Ambiente == Ambiente.Log)
                return @"https://desenvolvimento.vendor.example:35246/api";
            if (ConfiguracaoSistema.Ambiente == Ambiente.Dev)
                return @"https://renave-dev.vendor.example/api";
            if (ConfiguracaoSistema.Ambiente == Ambiente.Hml)
                return @"https://hom.renave.estaleiro.serpro.gov.br/renave-ws/api";
            if (ConfiguracaoSistema.Ambiente == Ambiente.Producao)
                return @"https://renave.estaleiro.serpro.gov.br/renave-ws/api";
            return null;
        }

        public static string GetMd5Hash(MD5 md5Hash, string input)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes two lowercase digits with a leading zero, e.g. byte 10 gives "0a",
                // so a 16-byte MD5 digest becomes 32 characters.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// Logs the text to the daily file first, then shows a modal warning box;
        /// ServiceNotification puts it on the active desktop even when no window of this program is
        /// in front.
        /// </summary>
        public static void MensagemErro(string mensagem)
        {
            WriteLogFile(mensagem);
            MessageBox.Show(mensagem, "", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
        }

        private static void WriteLogFile(string str)
        {
            // One file per day in a LOG folder beside the executable, named Log_ plus the date as
            // yyyyMMdd.
            WriteToFile.Write(Path.Combine(Application.StartupPath, "LOG", "Log_" + DateTime.Today.ToString("yyyyMMdd") + ".log"), str);
        }

        /// <summary>
        /// Builds the key text as the days since the first reference date, then the fixed middle
        /// part, then the days since the second reference date. Both counts grow by one each
        /// calendar day, so the derived key changes at local midnight; 10 days after the first
        /// reference date the text starts with "10".
        /// </summary>
        public static string Key()
        {
            string key = "";
            var dataAtual = DateTime.Now.ToString("yyyy-MM-dd");
            var dataRenave = "2017-01-11";
            var dataJudPlaca = "2019-11-26";

            var diferencaRenave = Convert.ToDateTime(dataAtual) - Convert.ToDateTime(dataRenave);
            var diferencaJudPlaca = Convert.ToDateTime(dataAtual) - Convert.ToDateTime(dataJudPlaca);

            key += diferencaRenave.Days.ToString() + "KEY_SECRET_PLACEHOLDER" + diferencaJudPlaca.Days.ToString();
            return key;
        }

        /// <summary>
        /// UTF-8 encodes the input, encrypts it with AES in ECB mode with PKCS7 padding and returns
        /// Base64. Equal inputs on the same day give equal outputs. Padding always adds 1 to 16
        /// bytes, so a 5-byte input becomes one 16-byte block, which is 24 Base64 characters.
        /// </summary>
        public static string Encrypt(string toEncrypt)
        {
            var key = Util.Key();
            byte[] keyArray;
            var toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);

            using (var hashmd5 = new MD5CryptoServiceProvider())
            {
                keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }

            using (var aes = new AesCryptoServiceProvider
            {
                Key = keyArray,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            })
            {

                var cTransform = aes.CreateEncryptor();
                var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                aes.Clear();
                return Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
        }

        /// <summary>
        /// Same environment switch as BaseAddressWsRenave but for the other API; an unhandled
        /// Ambiente gives null.
        /// </summary>
        public static string BaseAddressStokeApi()
        {
            if (ConfiguracaoSistema.Ambiente == Ambiente.Local)
                return @"https://api.local-vendor.example/api";
            if (ConfiguracaoSistema.Ambiente == Ambiente.Log)
                return @"https://desenvolvimento.vendor.example:35245/api";
            if (ConfiguracaoSistema.Ambiente == Ambiente.Dev)
                return @"https://api-dev.vendor.example/api";
            if (ConfiguracaoSistema.Ambiente == Ambiente.Hml)
                return @"https://api-hml.vendor.example/api";
            if (ConfiguracaoSistema.Ambiente == Ambiente.Producao)
                return @"https://api.vendor.example/api";
            return null;
        }

        /// <summary>
        /// Row shape read from stp_Est_Transacao_Ins; only IdTransacao is mapped.
        /// </summary>
        private class Transacao
        {
            public string IdTransacao { get; set; } = string.Empty;
        }
    }

    
}
