/*
 * Connection target and load figures for one gateway; ClienteTcp connects to Ip and Porta, and
 * ClienteRenave sorts by QuantidadeUsuarios.
 */
namespace ComunicadorA1.Entities
{
    public class Gateway
    {
        public string Ip { get; set; }
        public int Porta { get; set; }
        public int QuantidadeUsuarios { get; set; }
        public int QuantidadeConexaoGateway { get; set; }
        public int IdEstabelecimento { get; set; }
    }

    internal enum Ambiente
    {
        Local = 0,
        Log = 1,
        Dev = 2,
        Hml = 3,
        Producao = 4
    }
}
