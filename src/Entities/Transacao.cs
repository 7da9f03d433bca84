/*
 * Message exchanged with the gateway by ClienteTcp, one encrypted JSON object per line, plus the
 * numbered status enum used by Processo.
 */
namespace ComunicadorA1.Entities
{
    public class TransacaoTcp
    {
        public string Token { get; set; }
        public int IdEstabelecimento { get; set; }
        /// <summary>
        /// Nullable: ClienteTcp passes both null and 0 to the web call as an empty process id.
        /// </summary>
        public int? IdProcesso { get; set; }
        public string Placa { get; set; }
        public string CodigoTransacao { get; set; }
        public string Url { get; set; }
        public string MetodoRequisicao { get; set; }
        public string JsonEnvio { get; set; }
        public string IdTransacao { get; set; }
        public string JsonRetorno { get; set; }
        public string IdSessao { get; set; }
    }
    public enum SituacaoProcesso
    {
        Criado =0,
        Aberto =  1,
        Encerrado = 2,
        Cancelado = 9,
    }
}
