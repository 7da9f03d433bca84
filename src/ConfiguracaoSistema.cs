using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using ComunicadorA1.Entities;

namespace ComunicadorA1
{
    internal static class ConfiguracaoSistema
    {
        // Local: os nomes de host que os stand-ins de stubs/ atendem nesta máquina.
        public static Ambiente Ambiente { get; set; } = Ambiente.Local;
        public static SecurityProtocolType VersaoTls { get; set; } = SecurityProtocolType.Tls12;
        public static StoreLocation LocalCertificados { get; set; } = StoreLocation.CurrentUser;
        public static List<CertificadoLojista> CertificadosLojista { get; set; } = new List<CertificadoLojista>();
    }
}
