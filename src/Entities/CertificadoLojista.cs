/*
 * Holds a certificate with the results IniciarClienteRenave fills in: establishment CNPJ and name,
 * a status message and gateways sorted by user count.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ComunicadorA1.Entities
{
	public class CertificadoLojista
	{
		public X509Certificate2 Certificado { get; set; }
		public string CnpjEstabelecimento { get; set; }
		public string NomeEstabelecimento { get; set; }
		public string MensagemRetornoRenave { get; set; }
        public List<Gateway> ListaGateway { get; set; }
	}
}
