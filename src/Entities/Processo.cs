/*
 * Flat record of one process, grouping identifiers, party documents, stock entry and exit details,
 * invoice keys, an address, issued documents with their PDFs and hashes, the process status and
 * its list of steps. Nearly every field is a string, including ids, dates, years and mileage, so
 * parsing and formats are up to whoever fills it.
 */
using System.Collections.Generic;

namespace ComunicadorA1.Entities
{
    public class Processo
    {
        /// <summary>
        /// Ids are text here, while TransacaoTcp carries IdProcesso as int?, so converting between
        /// them needs parsing.
        /// </summary>
        public string idProcesso { get; set; }
        public string idEstabelecimento { get; set; }
        public string idVendedor { get; set; }
        public string idCliente { get; set; }
        public string Placa { get; set; }
        public string Renavam { get; set; }
        public string TipoCRV { get; set; }
        public string NumeroCRV { get; set; }
        public string Chassi { get; set; }
        public string Cor { get; set; }
        public string Marca { get; set; }
        public string AnoFabricacao { get; set; }
        public string AnoModelo { get; set; }
        public string TipoDocumentoProprietario { get; set; }
        public string DocumentoProprietario { get; set; }
        public string CPFOperadorResponsavelEntradaEstoque { get; set; }
        /// <summary>
        /// Date-time fields are plain strings with no format imposed by the type.
        /// </summary>
        public string DataHoraEntradaEstoque { get; set; }
        public string DataHoraMedicaoHodometro { get; set; }
        public string TipoDocumentoVendedor { get; set; }
        public string DocumentoVendedor { get; set; }
        public string NomeVendedor { get; set; }
        public string CodigoSegurancaCRV { get; set; }
        public string Estado { get; set; }
        public string idEstoque { get; set; }
        public string idAtpv { get; set; }
        /// <summary>
        /// Mileage is text too, so comparisons are textual unless the value is parsed.
        /// </summary>
        public string QuilometragemHodometro { get; set; }
        public string DataAssinaturaProprioPunho { get; set; }
        public string idSessao { get; set; }
        public string DataInclusao { get; set; }
        public string UsuarioInclusao { get; set; }
        public string TipoDocumentoComprador { get; set; }
        public string DocumentoComprador { get; set; }
        public string NomeComprador { get; set; }
        public string ChaveNotaFiscal { get; set; }
        public string DataEnvioNotaFiscal { get; set; }
        public string UsuarioEnvioNotaFiscal { get; set; }
        public string ChaveNotaFiscalSaida { get; set; }
        public string DataEnvioNotaFiscalSaida { get; set; }
        public string UsuarioEnvioNotaFiscalSaida { get; set; }
        public string CEP { get; set; }
        public string Logradouro { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public string CodigoMunicipio { get; set; }
        public string NomeMunicipio { get; set; }
        public string UFMunicipio { get; set; }
        public string NumeroTermoEntradaEstoque { get; set; }
        /// <summary>
        /// PDF fields are strings; the type does not say whether they hold encoded content or a
        /// path.
        /// </summary>
        public string pdfTermoEntradaEstoque { get; set; }
        /// <summary>
        /// The crve_ and crlve_ fields form two parallel groups with the same parts: an
        /// establishment CNPJ and name, an issue date, a SHA-512 hash, a number and a p7s signature
        /// field.
        /// </summary>
        public string crve_cnpjEstabelecimento { get; set; }
        public string crve_dataEmissao { get; set; }
        /// <summary>
        /// Holds a SHA-512 hash as text; its encoding is not fixed by this type.
        /// </summary>
        public string crve_hashPdfSha512 { get; set; }
        public string crve_numeroCrv { get; set; }
        public string crve_nomeEstabelecimento { get; set; }
        public string crve_pdfAssinaturaDetranP7s { get; set; }
        public string pdfCRVe { get; set; }
        public string NumeroTermoSaidaEstoque { get; set; }
        public string crlve_numero { get; set; }
        public string crlve_cnpjEstabelecimento { get; set; }
        public string crlve_nomeEstabelecimento { get; set; }
        public string crlve_dataEmissao { get; set; }
        public string crlve_hashPdfSha512 { get; set; }
        public string crlve_pdfAssinaturaDetranP7s { get; set; }
        public string pdfCRLVe { get; set; }
        public string pdfTermoSaidaEstoque { get; set; }
        public string pdfAtpv { get; set; }
        public string CNPJEstabelecimentoDestino { get; set; }
        public string dataHoraAutorizacao { get; set; }
        public string cpfOperadorResponsavelAutorizacao { get; set; }
        public string estadoAutorizacaoTransferencia { get; set; }
        public string idAutorizacaoTransferencia { get; set; }
        public string DataHoraSaidaEstoque { get; set; }
        public string TipoSolicitacaoEntradaEstoque { get; set; }
        /// <summary>
        /// Status of the whole process, separate from the per-step Situacao in ListaEtapa.
        /// </summary>
        public SituacaoProcesso SituacaoProcesso { get; set; }
        public bool UtilizaAssinaturaAvancada { get; set; }
        /// <summary>
        /// Stays null until assigned; nothing here initialises the list.
        /// </summary>
        public List<Etapa> ListaEtapa { get; set; }
    }
}
