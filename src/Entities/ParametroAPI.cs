/*
 * Names a stored procedure together with a token and the named values to pass to it.
 */
using System.Collections.Generic;

namespace ComunicadorA1.Entities
{
	public class ParametroAPI
	{
		public string Token { get; set; }
		public string NomeStoredProcedure { get; set; }
		public Dictionary<string, object> parametros { get; set; }
	}
}
