/*
 * Shape of the authenticated-client response; IniciarClienteRenave reads cnpj and nome.
 */
namespace ComunicadorA1.Entities
{
	public class ClienteAutenticadoJson
	{
		public string cnpj { get; set; }
		public EnderecoCompradorSaidaEstoque endereco { get; set; }
		public string nome { get; set; }
	}
}
