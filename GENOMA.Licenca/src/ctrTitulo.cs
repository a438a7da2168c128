/*
 * Shows one Parcela as a single row. The row holds a boleto button, then the code, value, due date
 * and description separated by vertical divider lines, with a one-pixel silver line underneath.
 * The constructor fills the labels from the Parcela and turns them red once the due date has
 * passed. The button opens the Parcela's Chave. Entering any label, the button or a divider other
 * than the first tints the whole row light blue, and leaving clears it.
 */
namespace GENOMA.Licenca
{
    using DevExpress.XtraEditors;
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Windows.Forms;

    public class ctrTitulo : UserControl
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblCodigo;
        private Panel pbBotao;
        private SimpleButton btBoleto;
        private Panel zpnTitulo;
        private Panel panel10;
        private Label lblHistorico;
        private LabelControl div4;
        private Panel panel9;
        private Label lblVencimento;
        private LabelControl div3;
        private Panel panel8;
        private Label lblValor;
        private LabelControl div2;
        private Panel panel7;
        private LabelControl div1;
        private Panel panel1;
        private Parcela parcela;

        public ctrTitulo(Parcela parc)
        {
            this.InitializeComponent();
            this.parcela = parc;
            // Compares against the local DateTime.Today: a due date of yesterday is red, while
            // today's is not.
            if (this.parcela.Vencimento < DateTime.Today)
            {
                this.lblCodigo.ForeColor = Color.Red;
                this.lblValor.ForeColor = this.lblHistorico.ForeColor = this.lblVencimento.ForeColor = Color.Red;
            }
            this.lblCodigo.Text = this.parcela.CodigoParcela.ToString();
            // "C2" formats as currency in the current culture with two decimals.
            this.lblValor.Text = this.parcela.Valor.ToString("C2");
            this.lblVencimento.Text = this.parcela.Vencimento.ToShortDateString();
            this.lblHistorico.Text = this.parcela.Historico;
        }

        private void btBoleto_Click(object sender, EventArgs e)
        {
            // Process.Start on a URL hands it to the shell, which opens the default browser.
            Process.Start("http://" + this.parcela.Chave);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Docked children are laid out from the last added to the first. pbBotao, added last to
        /// zpnTitulo, therefore sits leftmost at width 69. div1 follows at x 69 and panel7 at 74,
        /// and so on, until panel10 fills the remaining width.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblCodigo = new Label();
            this.pbBotao = new Panel();
            this.btBoleto = new SimpleButton();
            this.zpnTitulo = new Panel();
            this.panel10 = new Panel();
            this.lblHistorico = new Label();
            this.div4 = new LabelControl();
            this.panel9 = new Panel();
            this.lblVencimento = new Label();
            this.div3 = new LabelControl();
            this.panel8 = new Panel();
            this.lblValor = new Label();
            this.div2 = new LabelControl();
            this.panel7 = new Panel();
            this.div1 = new LabelControl();
            this.panel1 = new Panel();
            this.pbBotao.SuspendLayout();
            this.zpnTitulo.SuspendLayout();
            this.panel10.SuspendLayout();
            this.panel9.SuspendLayout();
            this.panel8.SuspendLayout();
            this.panel7.SuspendLayout();
            base.SuspendLayout();
            this.lblCodigo.BackColor = Color.Transparent;
            this.lblCodigo.Dock = DockStyle.Fill;
            this.lblCodigo.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblCodigo.ForeColor = Color.Black;
            this.lblCodigo.Location = new Point(0, 0);
            this.lblCodigo.Name = "lblCodigo";
            this.lblCodigo.Size = new Size(80, 30);
            this.lblCodigo.TabIndex = 3;
            this.lblCodigo.Text = "...";
            this.lblCodigo.TextAlign = ContentAlignment.MiddleCenter;
            this.lblCodigo.MouseEnter += new EventHandler(this.MouseEntrar);
            this.lblCodigo.MouseLeave += new EventHandler(this.MouseSair);
            this.pbBotao.BackColor = Color.Transparent;
            this.pbBotao.Controls.Add(this.btBoleto);
            this.pbBotao.Dock = DockStyle.Left;
            this.pbBotao.Location = new Point(0, 0);
            this.pbBotao.Name = "pbBotao";
            this.pbBotao.Padding = new Padding(3);
            this.pbBotao.Size = new Size(0x45, 30);
            this.pbBotao.TabIndex = 8;
            this.pbBotao.MouseEnter += new EventHandler(this.MouseEntrar);
            this.pbBotao.MouseLeave += new EventHandler(this.MouseSair);
            this.btBoleto.Dock = DockStyle.Fill;
            this.btBoleto.Image = Properties.Resources.barCode16;
            this.btBoleto.Location = new Point(3, 3);
            this.btBoleto.Name = "btBoleto";
            this.btBoleto.Size = new Size(0x3f, 0x18);
            this.btBoleto.TabIndex = 0;
            this.btBoleto.Text = "Boleto";
            this.btBoleto.Click += new EventHandler(this.btBoleto_Click);
            this.btBoleto.MouseEnter += new EventHandler(this.MouseEntrar);
            this.btBoleto.MouseLeave += new EventHandler(this.MouseSair);
            this.zpnTitulo.BackColor = Color.White;
            this.zpnTitulo.Controls.Add(this.panel10);
            this.zpnTitulo.Controls.Add(this.div4);
            this.zpnTitulo.Controls.Add(this.panel9);
            this.zpnTitulo.Controls.Add(this.div3);
            this.zpnTitulo.Controls.Add(this.panel8);
            this.zpnTitulo.Controls.Add(this.div2);
            this.zpnTitulo.Controls.Add(this.panel7);
            this.zpnTitulo.Controls.Add(this.div1);
            this.zpnTitulo.Controls.Add(this.pbBotao);
            this.zpnTitulo.Dock = DockStyle.Top;
            this.zpnTitulo.Location = new Point(0, 0);
            this.zpnTitulo.Name = "zpnTitulo";
            this.zpnTitulo.Size = new Size(0x25b, 30);
            this.zpnTitulo.TabIndex = 11;
            this.panel10.Controls.Add(this.lblHistorico);
            this.panel10.Dock = DockStyle.Fill;
            this.panel10.Location = new Point(0x149, 0);
            this.panel10.Name = "panel10";
            this.panel10.Size = new Size(0x112, 30);
            this.panel10.TabIndex = 6;
            this.lblHistorico.BackColor = Color.Transparent;
            this.lblHistorico.Dock = DockStyle.Fill;
            this.lblHistorico.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblHistorico.ForeColor = Color.Black;
            this.lblHistorico.Location = new Point(0, 0);
            this.lblHistorico.Name = "lblHistorico";
            this.lblHistorico.Size = new Size(0x112, 30);
            this.lblHistorico.TabIndex = 3;
            this.lblHistorico.Text = "...";
            this.lblHistorico.TextAlign = ContentAlignment.MiddleLeft;
            this.lblHistorico.MouseEnter += new EventHandler(this.MouseEntrar);
            this.lblHistorico.MouseLeave += new EventHandler(this.MouseSair);
            this.div4.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.div4.Dock = DockStyle.Left;
            this.div4.LineLocation = LineLocation.Right;
            this.div4.LineOrientation = LabelLineOrientation.Vertical;
            this.div4.LineVisible = true;
            this.div4.Location = new Point(0x144, 0);
            this.div4.Name = "div4";
            this.div4.Size = new Size(5, 30);
            this.div4.TabIndex = 5;
            this.div4.MouseEnter += new EventHandler(this.MouseEntrar);
            this.div4.MouseLeave += new EventHandler(this.MouseSair);
            this.panel9.Controls.Add(this.lblVencimento);
            this.panel9.Dock = DockStyle.Left;
            this.panel9.Location = new Point(0xf4, 0);
            this.panel9.Name = "panel9";
            this.panel9.Size = new Size(80, 30);
            this.panel9.TabIndex = 4;
            this.lblVencimento.BackColor = Color.Transparent;
            this.lblVencimento.Dock = DockStyle.Fill;
            this.lblVencimento.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblVencimento.ForeColor = Color.Black;
            this.lblVencimento.Location = new Point(0, 0);
            this.lblVencimento.Name = "lblVencimento";
            this.lblVencimento.Size = new Size(80, 30);
            this.lblVencimento.TabIndex = 3;
            this.lblVencimento.Text = "...";
            this.lblVencimento.TextAlign = ContentAlignment.MiddleCenter;
            this.lblVencimento.MouseEnter += new EventHandler(this.MouseEntrar);
            this.lblVencimento.MouseLeave += new EventHandler(this.MouseSair);
            this.div3.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.div3.Dock = DockStyle.Left;
            this.div3.LineLocation = LineLocation.Right;
            this.div3.LineOrientation = LabelLineOrientation.Vertical;
            this.div3.LineVisible = true;
            this.div3.Location = new Point(0xef, 0);
            this.div3.Name = "div3";
            this.div3.Size = new Size(5, 30);
            this.div3.TabIndex = 3;
            this.div3.MouseEnter += new EventHandler(this.MouseEntrar);
            this.div3.MouseLeave += new EventHandler(this.MouseSair);
            this.panel8.Controls.Add(this.lblValor);
            this.panel8.Dock = DockStyle.Left;
            this.panel8.Location = new Point(0x9f, 0);
            this.panel8.Name = "panel8";
            this.panel8.Size = new Size(80, 30);
            this.panel8.TabIndex = 2;
            this.lblValor.BackColor = Color.Transparent;
            this.lblValor.Dock = DockStyle.Fill;
            this.lblValor.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lblValor.ForeColor = Color.Black;
            this.lblValor.Location = new Point(0, 0);
            this.lblValor.Name = "lblValor";
            this.lblValor.Size = new Size(80, 30);
            this.lblValor.TabIndex = 3;
            this.lblValor.Text = "...";
            this.lblValor.TextAlign = ContentAlignment.MiddleCenter;
            this.lblValor.MouseEnter += new EventHandler(this.MouseEntrar);
            this.lblValor.MouseLeave += new EventHandler(this.MouseSair);
            this.div2.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.div2.Dock = DockStyle.Left;
            this.div2.LineLocation = LineLocation.Right;
            this.div2.LineOrientation = LabelLineOrientation.Vertical;
            this.div2.LineVisible = true;
            this.div2.Location = new Point(0x9a, 0);
            this.div2.Name = "div2";
            this.div2.Size = new Size(5, 30);
            this.div2.TabIndex = 1;
            this.div2.MouseEnter += new EventHandler(this.MouseEntrar);
            this.div2.MouseLeave += new EventHandler(this.MouseSair);
            this.panel7.Controls.Add(this.lblCodigo);
            this.panel7.Dock = DockStyle.Left;
            this.panel7.Location = new Point(0x4a, 0);
            this.panel7.Name = "panel7";
            this.panel7.Size = new Size(80, 30);
            this.panel7.TabIndex = 0;
            this.div1.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.div1.Dock = DockStyle.Left;
            this.div1.LineLocation = LineLocation.Right;
            this.div1.LineOrientation = LabelLineOrientation.Vertical;
            this.div1.LineVisible = true;
            this.div1.Location = new Point(0x45, 0);
            this.div1.Name = "div1";
            this.div1.Size = new Size(5, 30);
            this.div1.TabIndex = 7;
            this.panel1.BackColor = Color.Silver;
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new Point(0, 30);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(0x25b, 1);
            this.panel1.TabIndex = 12;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            base.Controls.Add(this.panel1);
            base.Controls.Add(this.zpnTitulo);
            base.Name = "ctrTitulo";
            base.Size = new Size(0x25b, 0x1f);
            this.pbBotao.ResumeLayout(false);
            this.zpnTitulo.ResumeLayout(false);
            this.panel10.ResumeLayout(false);
            this.panel9.ResumeLayout(false);
            this.panel8.ResumeLayout(false);
            this.panel7.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        private void MouseEntrar(object sender, EventArgs e)
        {
            // DoEvents lets the new colors repaint at once instead of waiting for the handler to
            // return.
            this.BackColor = (this.div1.BackColor = (this.div2.BackColor = (this.div3.BackColor = (this.div4.BackColor = (this.lblHistorico.BackColor = (this.lblCodigo.BackColor = (this.lblValor.BackColor = (this.lblVencimento.BackColor = this.pbBotao.BackColor = Color.FromArgb(0xeb, 0xf3, 0xfb)))))))));
            Application.DoEvents();
        }

        private void MouseSair(object sender, EventArgs e)
        {
            // Setting the control's own BackColor to Transparent after a hover replaces its
            // initial White, so the parent's color shows through afterwards.
            this.BackColor = (this.div1.BackColor = (this.div2.BackColor = (this.div3.BackColor = (this.div4.BackColor = (this.lblHistorico.BackColor = (this.lblCodigo.BackColor = (this.lblValor.BackColor = (this.lblVencimento.BackColor = this.pbBotao.BackColor = Color.Transparent))))))));
            Application.DoEvents();
        }
    }
}
