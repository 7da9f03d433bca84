/*
 * An exception carrying a list of errors, each holding only a message text.
 */
using System;
using System.Collections.Generic;

namespace ComunicadorA1
{
    public class ErroExecucaoException : Exception
    {
        public List<ErroExecucao> ListaErro { get; set; }
    }

    public class ErroExecucao
    {
        public string Mensagem { get; set; }
    }
}
