/*
 * Summary window shown when the process ends: it shows Globales.gError when set, otherwise the
 * company RFC, the date range and the three totals kept in Globales. The user can open the log
 * through Proceso.AbreBitacora or just finish; each button closes the window and then calls
 * Application.Exit to end the application's message loops.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CambiaEstado
{
    public class frmSeleccionBit : Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblMensaje;
        private System.Windows.Forms.Button btnExcel;
        private System.Windows.Forms.Button btnNotas;
        private System.Windows.Forms.Button btnFinalizar;

        public frmSeleccionBit()
        {
            InitializeComponent();
            // Any non-empty error replaces the whole summary.
            if (Globales.gError != "")
            {
                lblMensaje.Text = Globales.gError;
            }
            else
            {
                string mensaje = "Proceso terminado ";
                mensaje += "\r\nRFC: " + Globales.gRFCEmpresa;
                mensaje += "\r\nReconstrucción en rango de fechas: " + Globales.gFechaIni + " al " + Globales.gFechaFin;
                mensaje += "\r\nTotal de registros con asociación reconstruida: " + Globales.gTotalInsertados.ToString();
                mensaje += "\r\nTotal de registros con asociación eliminada: " + Globales.gTotalBorrados.ToString();
                mensaje += "\r\nTotal de registros corregidos con Estatus y Validez vacíos: " + Globales.gTotalValidationFixed.ToString();
                lblMensaje.Text = mensaje;
            }
            this.Show();
        }

        private void btnExcel_Click(object sender, EventArgs e)
        {
            // Opens the log for this button's choice before the window and the application close.
            Proceso.AbreBitacora(1);
            Close();
            System.Windows.Forms.Application.Exit();
        }

        private void btnNotas_Click(object sender, EventArgs e)
        {
            Proceso.AbreBitacora(2);
            Close();
            System.Windows.Forms.Application.Exit();
        }

        private void btnFinalizar_Click(object sender, EventArgs e)
        {
            Close();
            System.Windows.Forms.Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.lblMensaje = new System.Windows.Forms.Label();
            this.btnExcel = new System.Windows.Forms.Button();
            this.btnNotas = new System.Windows.Forms.Button();
            this.btnFinalizar = new System.Windows.Forms.Button();
            this.SuspendLayout();
            CenterToScreen();

            this.lblMensaje.AutoSize = true;
            this.lblMensaje.Location = new System.Drawing.Point(12, 18);
            this.lblMensaje.Name = "lblMensaje";
            this.lblMensaje.Size = new System.Drawing.Size(0, 13);
            this.lblMensaje.TabIndex = 0;

            this.btnExcel.Location = new System.Drawing.Point(15, 100);
            this.btnExcel.Name = "btnExcel";
            this.btnExcel.Size = new System.Drawing.Size(76, 38);
            this.btnExcel.TabIndex = 1;
            this.btnExcel.Text = "Excel";
            this.btnExcel.UseVisualStyleBackColor = true;
            this.btnExcel.Click += new System.EventHandler(this.btnExcel_Click);

            this.btnNotas.Location = new System.Drawing.Point(177, 100);
            this.btnNotas.Name = "btnNotas";
            this.btnNotas.Size = new System.Drawing.Size(76, 38);
            this.btnNotas.TabIndex = 2;
            this.btnNotas.Text = "Block de Notas";
            this.btnNotas.UseVisualStyleBackColor = true;
            this.btnNotas.Click += new System.EventHandler(this.btnNotas_Click);

            this.btnFinalizar.Location = new System.Drawing.Point(360, 100);
            this.btnFinalizar.Name = "btnFinalizar";
            this.btnFinalizar.Size = new System.Drawing.Size(76, 38);
            this.btnFinalizar.TabIndex = 3;
            this.btnFinalizar.Text = "Finalizar";
            this.btnFinalizar.UseVisualStyleBackColor = true;
            this.btnFinalizar.Click += new System.EventHandler(this.btnFinalizar_Click);

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(448, 140);
            this.Controls.Add(this.btnFinalizar);
            this.Controls.Add(this.btnNotas);
            this.Controls.Add(this.btnExcel);
            this.Controls.Add(this.lblMensaje);
            this.Name = "frmSeleccionBit";
            this.Text = "Selecciona salida";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
