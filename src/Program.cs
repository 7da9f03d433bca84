using System;
using System.Windows.Forms;

namespace ComunicadorA1
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var frmAbertura = new FrmAbertura())
            {
                if (frmAbertura.ShowDialog() != DialogResult.OK)
                    return;
            }
            Application.Run(new MdiForm());
            // As threads de recepção do ClienteTcp não são de fundo e reconectam sozinhas.
            Environment.Exit(0);
        }
    }
}
