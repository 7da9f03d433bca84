using System;
using System.IO;

namespace ComunicadorA1
{
    static class WriteToFile
    {
        private static readonly object trava = new object();

        // A abertura, as threads do ClienteRenave e as do ClienteTcp gravam ao mesmo tempo.
        public static void Write(string path, string text)
        {
            lock (trava)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, text + Environment.NewLine);
            }
        }
    }
}
