/*
 * Entry point: loads Globales from the command-line arguments and runs Form1 as the main form;
 * when loading fails and no log file exists, it shows a message instead.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace CambiaEstado
{
	static class Program
	{
		[STAThread]
		static void Main(string[] Args)
		{
			try
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				if ( Globales.IniciaGlobales(Args) )
					Application.Run(Globales.frmPrincipal = new Form1(489, 110));
				else if (!File.Exists(Globales.gRutaBitacora))
                    MessageBox.Show("No se encontró la aplicación BriteVex o la empresa no tiene ADD asignado");		
			}
			finally
			{
				Application.Exit();
			}
		}
	}
}
