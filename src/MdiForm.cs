/*
 * Shows one section per merchant certificate and starts a connection to each of its gateways once
 * validation has filled its gateway list. The form polls the shared
 * ConfiguracaoSistema.CertificadosLojista on Load and then every second, creating a label once per
 * certificate and refreshing its text on each pass. Each gateway gets a status light and a
 * ClienteTcp on its own thread, and AtualizaPictureBox recolours a light from any thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ComunicadorA1.App_Code;
using ComunicadorA1.Entities;

namespace ComunicadorA1
{
    public class MdiForm : Form
    {
        /// <summary>
        /// Keyed by certificate, so each one gets its label and panel only once however often the
        /// timer fires.
        /// </summary>
        private readonly Dictionary<CertificadoLojista, Label> certificadosExibidos = new Dictionary<CertificadoLojista, Label>();
        /// <summary>
        /// Marks certificates whose gateways were started; gateways added to a ListaGateway after
        /// that pass are not started.
        /// </summary>
        private readonly List<CertificadoLojista> certificadosConectados = new List<CertificadoLojista>();
        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel pnlCertificados;
        private System.Windows.Forms.Timer tmrCertificados;

        public MdiForm()
        {
            InitializeComponent();
        }

        public void AtualizaPictureBox(ref PictureBox pictureBox, string cor)
        {
            // Copied to a local because a lambda cannot capture a ref parameter.
            PictureBox luz = pictureBox;
            // Verde gives LimeGreen, Vermelha gives Red, and any other text, null included, gives
            // Gold.
            Color corLuz = cor == "Verde" ? Color.LimeGreen : cor == "Vermelha" ? Color.Red : Color.Gold;
            try
            {
                // Once the handle exists the change is marshalled to the UI thread with
                // BeginInvoke; before that the colour is set directly.
                if (luz.IsHandleCreated)
                    luz.BeginInvoke(new Action(() => luz.BackColor = corLuz));
                else
                    luz.BackColor = corLuz;
            }
            catch (InvalidOperationException)
            {
                // A janela já foi fechada.
            }
        }

        // A validação de cada certificado (ClienteRenave) pode terminar depois que esta janela abriu.
        private void AtualizaCertificados(object sender, EventArgs e)
        {
            foreach (var certificado in ConfiguracaoSistema.CertificadosLojista)
            {
                if (!certificadosExibidos.TryGetValue(certificado, out Label lblCertificado))
                {
                    lblCertificado = new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
                    var pnlCertificado = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
                    pnlCertificado.Controls.Add(lblCertificado);
                    pnlCertificados.Controls.Add(pnlCertificado);
                    certificadosExibidos.Add(certificado, lblCertificado);
                }
                lblCertificado.Text = $"{certificado.NomeEstabelecimento} - CNPJ: {certificado.CnpjEstabelecimento} - {certificado.MensagemRetornoRenave}";

                if (certificado.ListaGateway != null && !certificadosConectados.Contains(certificado))
                {
                    certificadosConectados.Add(certificado);
                    foreach (var gateway in certificado.ListaGateway.ToArray())
                        IniciarGateway(certificado, gateway, lblCertificado.Parent);
                }
            }
        }

        private void IniciarGateway(CertificadoLojista certificado, Gateway gateway, Control pnlCertificado)
        {
            // Each light starts red; its panel goes under the certificate's panel, which is the
            // label's parent.
            var pictureBox = new PictureBox { Size = new Size(16, 16), BackColor = Color.Red };
            var pnlGateway = new FlowLayoutPanel { AutoSize = true };
            pnlGateway.Controls.Add(pictureBox);
            pnlGateway.Controls.Add(new Label { AutoSize = true, Text = $"Gateway {gateway.Ip}:{gateway.Porta}" });
            pnlCertificado.Controls.Add(pnlGateway);

            var clienteTcp = new ClienteTcp(gateway, certificado.Certificado, gateway.IdEstabelecimento, this, ref pictureBox);
            Application.ApplicationExit += clienteTcp.OnApplicationExit;
            // A background thread, so this receive loop does not by itself keep the process
            // running.
            Thread thread = new Thread(new ThreadStart(clienteTcp.IniciarClienteTcp))
            {
                Name = "Cliente Tcp",
                IsBackground = true
            };
            thread.Start();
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
        /// Load runs the first update as soon as the form opens; the enabled timer repeats it every
        /// 1000 ms.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            pnlCertificados = new FlowLayoutPanel();
            tmrCertificados = new System.Windows.Forms.Timer(components);
            SuspendLayout();
            // 
            // pnlCertificados
            // 
            pnlCertificados.AutoScroll = true;
            pnlCertificados.Dock = DockStyle.Fill;
            pnlCertificados.FlowDirection = FlowDirection.TopDown;
            pnlCertificados.Name = "pnlCertificados";
            pnlCertificados.WrapContents = false;
            // 
            // tmrCertificados
            // 
            tmrCertificados.Enabled = true;
            tmrCertificados.Interval = 1000;
            tmrCertificados.Tick += AtualizaCertificados;
            // 
            // MdiForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(640, 320);
            Controls.Add(pnlCertificados);
            Name = "MdiForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Comunicador A1";
            Load += AtualizaCertificados;
            ResumeLayout(false);
        }
    }
}
