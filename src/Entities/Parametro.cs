/*
 * Flat settings record of flags, text and decimal amounts for one establishment.
 */
namespace ComunicadorA1.Entities
{
	public class Parametro
	{
		public string IdParametro { get; set; }
		public string TipoParametro { get; set; }
		public string UF { get; set; }
		public bool TemVistoriaAntesProcesso { get; set; }
		public bool TemPagamentoTaxaAntesProcesso { get; set; }
		public bool TemIntegracaoComBaseDespachante { get; set; }
		public bool TemIntegracaoComDespachante { get; set; }
		public bool TemIntegracaoComVistoriadores { get; set; }
		public bool ConsultaSiteDetran { get; set; }
		public string UrlSiteDetran { get; set; }
		/// <summary>
		/// Text here, while ClienteTcp and TransacaoTcp use an int establishment id, so moving
		/// between them needs a conversion.
		/// </summary>
		public string IdEstabelecimento { get; set; }
		public string NomeEstabelecimento { get; set; }
		/// <summary>
		/// A day count held as text; parse it before doing arithmetic.
		/// </summary>
		public string QuantidadeDiasRelatorioGestao { get; set; }
		public bool TemIntegracaoComDms { get; set; }
		public bool TemIntegracaoComEmpresaDeRepasse { get; set; }
		public bool PodeConsultarGravame { get; set; }
		/// <summary>
		/// Money-like amounts use decimal to avoid binary rounding.
		/// </summary>
		public decimal DescontoPrecoServico { get; set; }
		public decimal ValorBilhetagemEntrada { get; set; }
		public decimal ValorBilhetagemSaida { get; set; }
	}
}
