/*
 * Error body parsed from failed web-service responses; SerializeErroRenave formats every text
 * field except dataHora.
 */
using System;

namespace ComunicadorA1.Entities
{
	public class ErroRenave
	{
		public string titulo { get; set; }
		public DateTime dataHora { get; set; }
		public string detalhe { get; set; }
		public string logIdRastreabilidade { get; set; }
		public string mensagemParaUsuarioFinal { get; set; }
	}
}
