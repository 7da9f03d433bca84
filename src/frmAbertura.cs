/*
 * Startup splash form that prepares certificates before the main application runs. The first
 * Activated event runs the whole sequence on the UI thread. BaixarAtualizador refreshes
 * Atualizador.exe from a stored procedure, and SelecionaCertificadosValidos fills
 * ConfiguracaoSistema.CertificadosLojista from the certificate store. ValidarCertificadosLojista
 * then starts one ClienteRenave thread per certificate before the form closes with
 * DialogResult.OK; with no certificates the process exits. The form has no border, so Paint draws
 * its background and bands and MouseMove lets the user drag it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using ComunicadorA1.App_Code;
using ComunicadorA1.Entities;

namespace ComunicadorA1
{
	public class FrmAbertura : Form
	{
        private class ControleAcesso
        {
            public string Retorno { get; set; } = "";
        }

        /// <summary>
        /// Row shape returned by stp_BaixarAtualizador: the file as Base64 text and a version
        /// string that is parsed as decimal.
        /// </summary>
        private class Atualizacao
        {
            public string ArquivoAtualizacao { get; set; } = "";
            public string LocalArquivoAtualizacao { get; set; } = "";
            public string Versao { get; set; } = "";
        }

        private class Sessao
        {
            public string IdSessao { get; set; } = "";
            public string NomeOperador { get; set; } = "";
            public string IdEstabelecimento { get; set; } = "";
            public string CnpjEstabelecimento { get; set; } = "";
            public string NomeEstabelecimento { get; set; } = "";
            public string Gateways { get; set; } = "";
            public bool Expirado { get; set; }
            public bool PossuiAtualizacao { get; set; }
            public int QuantidadeConexoes { get; set; }
        }

        /// <summary>
        /// Last mouse position seen while no button was held, used as the anchor for dragging the
        /// window.
        /// </summary>
        private int x1;
        private int y1;
        /// <summary>
        /// Activated fires every time the form regains focus; this flag limits the startup sequence
        /// to the first one.
        /// </summary>
        private bool ativo;
        private System.ComponentModel.IContainer components;
        private ProgressBar progressBar1;
        private Label lblVersao;
        private Label lblStatus;
        private Label lblComunicadorA1;
        private Label lblTray;

        public FrmAbertura()
		{
			this.InitializeComponent();
		}

        private void FrmAbertura_Load(object sender, EventArgs e)
        {
            lblComunicadorA1.Location = new Point(284, 71);
            lblTray.Location = new Point(65, 85);
            lblVersao.Location = new Point(195, 147);
            lblVersao.Text = $"Versão: {Assembly.GetExecutingAssembly().GetName().Version.ToString().Substring(0, 3)}";
            progressBar1.Style = ProgressBarStyle.Marquee;
            progressBar1.MarqueeAnimationSpeed = 40;
        }

        private void FrmAbertura_Activated(object sender, EventArgs e)
        {
            if (!ativo)
            {
                // Set before any work, because the DoEvents calls below can raise Activated again
                // while the sequence is still running.
                ativo = true;
                BaixarAtualizador();

                SelecionaCertificadosValidos();
                if (ConfiguracaoSistema.CertificadosLojista.Count > 0)
                {
                    ValidarCertificadosLojista();
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    // The user is told no certificate was found, and Environment.Exit ends the
                    // process with exit code 0.
                    Util.MensagemErro("Nenhum certificado encontrado." + Environment.NewLine + "O programa será finalizado.");
                    Environment.Exit(0);
                    DialogResult = DialogResult.Cancel;
                }
            }
        }

        /// <summary>
        /// For each row with file content, compares its Versao with the first three characters of
        /// the local Atualizador.exe FileVersion and overwrites the file when the row is newer or
        /// no file exists. E.g. a local 1.4 and a row 1.5 cause a rewrite. Any exception is shown
        /// to the user and startup continues.
        /// </summary>
        private void BaixarAtualizador()
        {
            try
            {
                lblStatus.Text = "Aguarde...";
                // DoEvents lets the status label repaint before the blocking database call below.
                Application.DoEvents();
                System.Threading.Thread.Sleep(1000);
                ManutencaoDao conexao = new ManutencaoDao(Util.Encrypt("TOKEN_SECRET_PLACEHOLDER"));
                var parameters = new Dictionary<string, object>();
                var lista = conexao.ExecutarProcedureList<Atualizacao>("stp_BaixarAtualizador", parameters);
                if (lista != null)
                {
                    decimal versao = 0.00M;
                    string path = Path.Combine(Application.StartupPath, "Atualizador.exe");
                    foreach (var val in lista)
                    {
                        if (!string.IsNullOrEmpty(val.ArquivoAtualizacao))
                        {
                            var arquivoExiste = File.Exists(path);
                            if (arquivoExiste)
                            {
                                versao = decimal.Parse(FileVersionInfo.GetVersionInfo(path).FileVersion.Substring(0, 3));
                            }

                            if (decimal.Parse(val.Versao) > versao || !arquivoExiste)
                            {
                                var bytes = Convert.FromBase64String(val.ArquivoAtualizacao);
                                File.WriteAllBytes(path, bytes);
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Cursor.Current = Cursors.Default;
                Util.MensagemErro(ex.Message);
            }
        }


        /// <summary>
        /// Rebuilds the shared certificate list from the personal store, read-only, keeping only
        /// time-valid certificates that pass chain validation (validOnly true). Only those whose
        /// RSA private key sits in a key container that is neither removable nor a hardware device
        /// are added. Every certificate is logged as Success even if it was not added. An exception
        /// while reading it, such as from PrivateKey, is logged as Error and that certificate is
        /// skipped.
        /// </summary>
        private static void SelecionaCertificadosValidos()
        {
            ConfiguracaoSistema.CertificadosLojista = new List<CertificadoLojista>();
            X509Store store = new X509Store(StoreName.My, ConfiguracaoSistema.LocalCertificados);
            store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadOnly);

            var collection = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);

            foreach (X509Certificate2 x509 in collection)
                try
                {
                    if (x509.PrivateKey is System.Security.Cryptography.RSACryptoServiceProvider rsa)
                        if (!rsa.CspKeyContainerInfo.Removable && !rsa.CspKeyContainerInfo.HardwareDevice)
                        { 
                            CertificadoLojista certificadoLojista = new CertificadoLojista() { Certificado = x509 };
                            ConfiguracaoSistema.CertificadosLojista.Add(certificadoLojista);
                        }

                    Util.GravaLog(Util.Encrypt("TOKEN_SECRET_PLACEHOLDER"), "frmAbertura.cs", "SelecionaCertificadosValidos", "Success", $"Serial {x509.SerialNumber}", false, true, null, null, null, $"Certificado: {x509.Subject}"); 
                }
                catch
                {
                    Util.GravaLog(Util.Encrypt("TOKEN_SECRET_PLACEHOLDER"), "frmAbertura.cs", "SelecionaCertificadosValidos", "Error", $"Serial {x509.SerialNumber}", true, false, null, null, null, $"Certificado: {x509.Subject}");
                }
        }

        /// <summary>
        /// Starts a thread per certificate and does not wait for any of them. New threads are
        /// foreground threads by default, so they keep the process alive after this form closes.
        /// The status counts certificates whose MensagemRetornoRenave is already filled, e.g. "1 de
        /// 3" once the first of three has answered.
        /// </summary>
        private void ValidarCertificadosLojista()
        {
            foreach (var cert in ConfiguracaoSistema.CertificadosLojista)
            {
                var clienteRenave = new ClienteRenave(cert);

                Thread thread = new Thread(new ThreadStart(clienteRenave.IniciarClienteRenave))
                {
                    Name = "Cliente Renave"
                };
                thread.Start();
                Application.DoEvents();

                var certificados = ConfiguracaoSistema.CertificadosLojista.FindAll(x => !string.IsNullOrEmpty(x.MensagemRetornoRenave)).Count.ToString();
                lblStatus.Text = $"Aguarde ... Validando Certificados... {certificados} de {ConfiguracaoSistema.CertificadosLojista.Count}";
                Thread.Sleep(1000);
            }
        }        

        /// <summary>
        /// Paints a teal background, a darker band starting at 80% of the height and three
        /// one-pixel gradient lines at the top, the band edge and the bottom. For a 297-pixel-high
        /// form the band starts at 237 and is 62 high, so it reaches past the bottom edge. The
        /// first gradient uses one colour at both ends, which paints the band as a solid fill.
        /// </summary>
        private void FrmAbertura_Paint(object sender, PaintEventArgs e)
        {
            int topoFaixa = this.Height * 80 / 100;

            int localalturaFinal = (this.Height * 21) / 100;
            Color color1 = Color.FromArgb(255, 21, 45, 67);
            Color color2 = Color.FromArgb(255, 59, 68, 77);
            Color color3 = Color.FromArgb(255, 0, 154, 147);

            Color color4 = Color.FromArgb(255, 0, 55, 76);

            Color color6 = Color.White;

            Brush brushAzul = new SolidBrush(color3);
            Rectangle rect = new Rectangle(0, 0, this.Width, this.Height);
            e.Graphics.FillRectangle(brushAzul, rect);

            LinearGradientBrush lgBlack = new LinearGradientBrush(new Point(0, 0),
                                                    new Point(this.Width + 100, localalturaFinal),
                                                    color4,
                                                    color4);

            Rectangle rectTop = new Rectangle(0, topoFaixa, this.Width, localalturaFinal);
            e.Graphics.FillRectangle(lgBlack, rectTop);

            lgBlack = new LinearGradientBrush(new Point(0, 0),
                                                    new Point(this.Width + 100, localalturaFinal),
                                                    color3,
                                                    color6);

            Pen picoPen = new Pen(lgBlack, 1);
            e.Graphics.DrawLine(picoPen, 0, topoFaixa, this.Width, topoFaixa);


            lgBlack = new LinearGradientBrush(new Point(0, 0),
                                                    new Point(this.Width + 100, localalturaFinal),
                                                    color3,
                                                    color6);

            picoPen = new Pen(lgBlack, 1);
            e.Graphics.DrawLine(picoPen, 0, 0, this.Width, 0);

            lgBlack = new LinearGradientBrush(new Point(0, Height),
                                                    new Point(this.Width + 100, Height),
                                                    color6,
                                                    color1);

            picoPen = new Pen(lgBlack, 1);
            e.Graphics.DrawLine(picoPen, 0, Height - 1, this.Width, Height - 1);

            Application.DoEvents();
        }

        /// <summary>
        /// While the left button is held, the window moves by the cursor's offset from the stored
        /// anchor, e.g. anchor (10,10) and cursor (15,12) move it 5 right and 2 down. The cursor
        /// keeps the same position relative to the window, so the anchor stays valid during the
        /// drag.
        /// </summary>
        private void FrmAbertura_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.Left += e.X - x1;
                this.Top += e.Y - y1;
                return;
            }

            x1 = e.X;
            y1 = e.Y;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the labels and progress bar, makes the form borderless and centred, and wires
        /// the Activated, Load, Paint and MouseMove handlers at the end.
        /// </summary>
        private void InitializeComponent()
        {
            progressBar1 = new ProgressBar();
            lblVersao = new Label();
            lblStatus = new Label();
            lblComunicadorA1 = new Label();
            lblTray = new Label();
            SuspendLayout();
            // 
            // progressBar1
            // 
            progressBar1.Location = new Point(15, 261);
            progressBar1.MarqueeAnimationSpeed = 40;
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(436, 18);
            progressBar1.TabIndex = 40;
            progressBar1.Value = 50;
            // 
            // lblVersao
            // 
            lblVersao.AutoSize = true;
            lblVersao.BackColor = Color.Transparent;
            lblVersao.Font = new Font("Courier New", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblVersao.ForeColor = Color.White;
            lblVersao.Location = new Point(195, 147);
            lblVersao.Name = "lblVersao";
            lblVersao.Size = new Size(77, 15);
            lblVersao.TabIndex = 38;
            lblVersao.Text = "Versão 1.0";
            // 
            // lblStatus
            // 
            lblStatus.BackColor = Color.Transparent;
            lblStatus.Font = new Font("Calibri", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblStatus.ForeColor = Color.White;
            lblStatus.Location = new Point(15, 242);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(436, 15);
            lblStatus.TabIndex = 39;
            lblStatus.Text = "Aguarde ...";
            // 
            // lblComunicadorA1
            // 
            lblComunicadorA1.AutoSize = true;
            lblComunicadorA1.BackColor = Color.Transparent;
            lblComunicadorA1.Font = new Font("Candara Light", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblComunicadorA1.ForeColor = Color.White;
            lblComunicadorA1.Location = new Point(284, 71);
            lblComunicadorA1.Name = "lblComunicadorA1";
            lblComunicadorA1.Size = new Size(96, 19);
            lblComunicadorA1.TabIndex = 36;
            lblComunicadorA1.Text = "ControlStock";
            // 
            // lblTray
            // 
            lblTray.AutoSize = true;
            lblTray.BackColor = Color.Transparent;
            lblTray.Font = new Font("Arial Black", 32F, FontStyle.Bold);
            lblTray.ForeColor = Color.White;
            lblTray.Location = new Point(65, 85);
            lblTray.Name = "lblTray";
            lblTray.Size = new Size(337, 60);
            lblTray.TabIndex = 37;
            lblTray.Text = "Comunicador";
            // 
            // FrmAbertura
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(64, 64, 64);
            ClientSize = new Size(466, 297);
            Controls.Add(progressBar1);
            Controls.Add(lblVersao);
            Controls.Add(lblStatus);
            Controls.Add(lblComunicadorA1);
            Controls.Add(lblTray);
            Cursor = Cursors.AppStarting;
            FormBorderStyle = FormBorderStyle.None;
            KeyPreview = true;
            Name = "FrmAbertura";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Login";
            Activated += FrmAbertura_Activated;
            Load += FrmAbertura_Load;
            Paint += FrmAbertura_Paint;
            MouseMove += FrmAbertura_MouseMove;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
