/*
 * Pairs a Perfil with a Situacao and a transaction id; Processo holds a list of these.
 */
namespace ComunicadorA1.Entities
{
    public class Etapa
    {
        public Perfil Perfil { get; set; }
        public Situacao Situacao { get; set; }
        public string IdTransacao { get; set; }
    }
    /// <summary>
    /// Numbered explicitly, so adding members does not shift existing values.
    /// </summary>
    public enum Perfil
    {
        AssinaturaAvancada=0,
        ConsultaAptidao=1,
        CRLVe = 2,
        CRVe = 3,
        NotaFiscal = 4,
        NotaFiscalSaida = 5,
        ProcessoDetran = 6,
        Saida = 7,
        SolicitaEntrada = 8,
        Veiculo = 9
    }
    public enum Situacao
    {
        Concluida=0,
        DaVez=1,
        Indisponivel=2
    }
}
