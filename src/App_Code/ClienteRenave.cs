/*
 * Checks a client certificate against the web service's authenticated-client endpoint and records
 * the outcome on the shared CertificadoLojista instead of returning a value or throwing. On
 * success it stores the returned CNPJ and name, then loads the gateway list for that CNPJ from a
 * stored procedure and orders it by load. Callers read MensagemRetornoRenave afterwards to learn
 * which path was taken.
 */
using ComunicadorA1.DTO;
using ComunicadorA1.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ComunicadorA1.App_Code
{
	public class ClienteRenave
	{
		/// <summary>
		/// Supplied by the caller and changed in place; every result of IniciarClienteRenave is
		/// written here.
		/// </summary>
		private readonly CertificadoLojista _certificadoLojista;
		public ClienteRenave(CertificadoLojista certificadoLojista)
		{
			_certificadoLojista = certificadoLojista;
		}
		public void IniciarClienteRenave()
		{
			// The certificate subject serves as the name until a successful reply replaces it, so
			// it stays in place on every failure path.
			_certificadoLojista.NomeEstabelecimento = _certificadoLojista.Certificado.Subject;
			try
			{
				DespachanteDto despachanteDto = new DespachanteDto();
				string urlWsRenave = string.Format("{0}/cliente-autenticado", Util.BaseAddressWsRenave());
				// A GET with no body, an empty establishment id and a null token; failures come
				// back as exceptions from ComunicadorDTO and end in the catch blocks below.
				string wsRetorno = despachanteDto.ComunicadorDTO("", _certificadoLojista.Certificado, "cliente-autenticado", urlWsRenave, "GET", null, null, null, null, null, out string IdTransacao);
				ClienteAutenticadoJson objRetorno = JsonConvert.DeserializeObject<ClienteAutenticadoJson>(wsRetorno);
				// A reply without a CNPJ counts as not released, even though the HTTP call itself
				// succeeded.
				if (objRetorno != null && !string.IsNullOrEmpty(objRetorno.cnpj))
				{
					_certificadoLojista.CnpjEstabelecimento = objRetorno.cnpj;
					_certificadoLojista.NomeEstabelecimento = objRetorno.nome;
					_certificadoLojista.MensagemRetornoRenave = "CERTIFICADO AUTORIZADO RENAVE";

					Dictionary<string, object> parameters = new Dictionary<string, object>
					{
						{"@CnpjEstabelecimento", objRetorno.cnpj}
					};
					ManutencaoDao dao = new ManutencaoDao(Util.Encrypt("$renave$"));
					List<Gateway> listaGateway = dao.ExecutarProcedureList<Gateway>("stp_Tray_Sel", parameters);
					if (listaGateway != null)
					{
						_certificadoLojista.ListaGateway = listaGateway;
						// Ascending by QuantidadeUsuarios, so the least-loaded gateway comes
						// first: counts 5, 2, 9 become 2, 5, 9.
						_certificadoLojista.ListaGateway.Sort((x, y) => x.QuantidadeUsuarios - y.QuantidadeUsuarios);
					}
					else
					{
						// Replaces the authorized message set above.
						_certificadoLojista.MensagemRetornoRenave = "Parametro \"QuantidadeConexaoGateway\" Zerado.";
					}
					Util.GravaLog(Util.Encrypt("$renave$"), "ClienteRenave.cs", "IniciarClienteRenave", "Success", "Serial " + _certificadoLojista.Certificado.SerialNumber, false, true, null, null, null, wsRetorno);
				}
				else
				{
					_certificadoLojista.MensagemRetornoRenave = "Certificado não liberado no Credencia.";
				}
			}
			catch (ErroExecucaoException ex)
			{
				// Both handlers log the error and surface ex.Message as the status text; nothing
				// is rethrown.
				Util.GravaLog(Util.Encrypt("$renave$"), "ClienteRenave.cs", "IniciarClienteRenave", "Error", "Serial " + _certificadoLojista.Certificado.SerialNumber, true, false, null, null, null, _certificadoLojista.Certificado.Subject + ". ErroExecucaoException: " + ex.Message);
				_certificadoLojista.MensagemRetornoRenave = ex.Message;
			}
			catch (Exception ex)
			{
				Util.GravaLog(Util.Encrypt("$renave$"), "ClienteRenave.cs", "IniciarClienteRenave", "Error", "Serial " + _certificadoLojista.Certificado.SerialNumber, true, false, null, null, null, _certificadoLojista.Certificado.Subject + ". Exception: " + ex.Message);
				_certificadoLojista.MensagemRetornoRenave = ex.Message;
			}
		}
	}
}
