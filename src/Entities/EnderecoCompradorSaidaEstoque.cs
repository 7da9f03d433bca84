/*
 * Address record of text fields, used as the endereco of the authenticated-client response.
 */
namespace ComunicadorA1.Entities
{
	public class EnderecoCompradorSaidaEstoque
	{
		public string bairro { get; set; }
		public string cep { get; set; }
		public string codigoMunicipio { get; set; }
		public string complemento { get; set; }
		public string logradouro { get; set; }
		public string numero { get; set; }
	}
}
