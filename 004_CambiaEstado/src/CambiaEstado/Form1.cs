/*
 * Progress window for the background process: the constructor builds and shows the window, then
 * starts Proceso.fProcesa on a new thread. That worker thread reports progress through the public
 * f* methods, each of which marshals its change onto the window's thread with Invoke.
 * Globales.gCancelado is the shared stop signal: closing the window, by Cancelar or otherwise,
 * sets it, and from then on every update method does nothing. fEstableceTamano has to set the
 * bar's Maximum before fAvanzaBarra sends values above the default range.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CambiaEstado
{
    public class Form1 : Form
    {
        public System.Windows.Forms.ProgressBar pBarAvance;
        public System.Windows.Forms.Label lblNombreProceso;
        public System.Windows.Forms.Label lblAvanceProceso;
        public System.Windows.Forms.Button btnCancela;

        /// <summary>
        /// width and height become the client size.
        /// </summary>
        public Form1(Int32 width, Int32 height)
        {
            // The client size is set first so that this.Width, which CreaVentana uses to place the
            // Cancelar button, already reflects the requested size.
            this.InitializeComponent(width, height);
            this.Text = Globales.gNombreUtileria;
            // The closing handler raises the cancel flag that the update methods below check.
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.CreaVentana();
            this.Controls.Add(this.pBarAvance);
            this.Controls.Add(this.lblNombreProceso);
            this.Controls.Add(this.lblAvanceProceso);
            this.Controls.Add(this.btnCancela);
            MaximizeBox = false;
            MinimizeBox = false;
            // The window is shown before the worker starts so its handle exists when the first
            // Invoke arrives; Invoke needs a created handle.
            this.Show();
            // The thread is not marked as background, so it keeps the process alive until fProcesa
            // returns.
            Thread hiloProceso = new Thread(Proceso.fProcesa);
            hiloProceso.Start();
        }

        private void CreaVentana()
        {
            this.pBarAvance = new System.Windows.Forms.ProgressBar();
            this.pBarAvance.Location = new System.Drawing.Point(12, 25);
            this.pBarAvance.Name = "pBarAvance";
            this.pBarAvance.Size = new System.Drawing.Size(465, 34);
            this.pBarAvance.TabIndex = 42;
            // Maximum keeps the ProgressBar default of 100 until fEstableceTamano changes it.
            this.pBarAvance.Minimum = 0;
            this.pBarAvance.Visible = true;

            this.lblNombreProceso = new System.Windows.Forms.Label();
            this.lblNombreProceso.AutoSize = true;
            this.lblNombreProceso.Location = new System.Drawing.Point(12, 9);
            this.lblNombreProceso.Name = "lblNombreProceso";
            this.lblNombreProceso.Size = new System.Drawing.Size(46, 13);
            this.lblNombreProceso.TabIndex = 41;
            this.lblNombreProceso.Visible = true;
            this.lblNombreProceso.Text = "Proceso";

            this.lblAvanceProceso = new System.Windows.Forms.Label();
            this.lblAvanceProceso.AutoSize = true;
            this.lblAvanceProceso.Location = new System.Drawing.Point(12, 64);
            this.lblAvanceProceso.Name = "lblAvanceProceso";
            this.lblAvanceProceso.Size = new System.Drawing.Size(46, 13);
            this.lblAvanceProceso.TabIndex = 43;
            this.lblAvanceProceso.Visible = true;
            this.lblAvanceProceso.Text = "Proceso";

            this.btnCancela = new System.Windows.Forms.Button();
            this.btnCancela.AutoSize = true;
            // Placed 100 pixels left of the window's right edge, using the width set by
            // InitializeComponent.
            this.btnCancela.Location = new System.Drawing.Point(this.Width - 100, 64);
            this.btnCancela.Name = "btnCancela";
            this.btnCancela.Size = new System.Drawing.Size(46, 13);
            this.btnCancela.TabIndex = 43;
            this.btnCancela.Visible = true;
            this.btnCancela.Text = "Cancelar";
            this.btnCancela.Click += new System.EventHandler(this.btnCancela_Click);
        }

        private void btnCancela_Click(object sender, EventArgs e)
        {
            // Closing raises FormClosing, which sets the cancel flag.
            this.Close();
        }

        public void fAvanzaBarra(Int32 aAvance)
        {
            // Updates are skipped once cancelled because the window is closing, and Invoke on a
            // closed form throws InvalidOperationException (or ObjectDisposedException). The window
            // can also close between the check and the Invoke, so that exception is caught then.
            if (!Globales.gCancelado)
            {
                try
                {
                    Invoke(new MethodInvoker(() =>
                    {
                        // The value must lie between Minimum and Maximum or ProgressBar throws
                        // ArgumentOutOfRangeException, so fEstableceTamano must set the size first.
                        pBarAvance.Value = aAvance;
                        pBarAvance.Refresh();
                    }));
                }
                catch (InvalidOperationException) when (Globales.gCancelado) { }
            }
        }

        /// <summary>
        /// Repaints only the process-name label, on the window's thread, and leaves the bar
        /// unchanged.
        /// </summary>
        public void fRefrescaBarra()
        {
            if (!Globales.gCancelado)
            {
                try
                {
                    Invoke(new MethodInvoker(() =>
                    {
                        lblNombreProceso.Refresh();
                    }));
                }
                catch (InvalidOperationException) when (Globales.gCancelado) { }
            }
        }

        public void fEstableceTamano(Int32 aTamano)
        {
            if (!Globales.gCancelado)
            {
                try
                {
                    Invoke(new MethodInvoker(() =>
                    {
                        // If the new Maximum is below the current Value, ProgressBar lowers Value
                        // to match.
                        pBarAvance.Maximum = aTamano;
                    }));
                }
                catch (InvalidOperationException) when (Globales.gCancelado) { }
            }
        }

        public void fCambiaNomProc(string aNombreProceso)
        {
            if (!Globales.gCancelado)
            {
                try
                {
                    Invoke(new MethodInvoker(() =>
                    {
                        // The label is made visible and repainted at once so the text shows while
                        // the worker keeps running.
                        lblNombreProceso.Text = aNombreProceso;
                        lblNombreProceso.Visible = true;
                        lblNombreProceso.Refresh();
                    }));
                }
                catch (InvalidOperationException) when (Globales.gCancelado) { }
            }
        }

        public void fCambiaNomAvance(string aTextoAvance)
        {
            if (!Globales.gCancelado)
            {
                try
                {
                    Invoke(new MethodInvoker(() =>
                    {
                        lblAvanceProceso.Text = aTextoAvance;
                        lblAvanceProceso.Visible = true;
                        lblAvanceProceso.Refresh();
                    }));
                }
                catch (InvalidOperationException) when (Globales.gCancelado) { }
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Set first, so any update that arrives from now on is skipped.
            Globales.gCancelado = true;
            // Mono's Application.Exit, called by the summary window's thread, closes this window from
            // that thread, and this window's own message loop then hangs: close it on its own thread.
            if (InvokeRequired) { e.Cancel = true; BeginInvoke(new MethodInvoker(Close)); }
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Sets the requested client size, loads the icon from this form's resources and centres
        /// the window on screen.
        /// </summary>
        private void InitializeComponent(Int32 width, Int32 height)
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.SuspendLayout();
            this.ClientSize = new Size(width, height);
            this.Name = "Form1";
            this.ResumeLayout(false);

            this.Icon = (Icon)resources.GetObject("$this.Icon");
            CenterToScreen();
        }
        #endregion
    }
}
