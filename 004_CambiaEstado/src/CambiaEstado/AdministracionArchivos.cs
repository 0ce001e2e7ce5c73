/*
 * Wraps the file work the utility needs: checking and clearing the log (bitácora), plain reads and
 * writes, appending pipe-separated log text, opening a file in Notepad, and keeping record
 * counters in a small XML file. Most methods return an empty string on success and the exception
 * text on failure instead of throwing, so callers compare the result with "" to find errors.
 * ConstruyeXmlRegistros produces the layout that EscribeValorRegistros later loads and edits, so a
 * counters file must already hold that layout before a value is written to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace CambiaEstado
{
    class AdministracionArchivos
    {
        /// <summary>
        /// validates if the log exist or not and lets the user decide if the file should be deleted or whether the process should be aborted to save it
        /// </summary>
        public static Boolean VerificaBitacora()
        {
            // Starts true so that, when no log exists yet, the process goes on without asking.
            Boolean ok = true;
            if (File.Exists(Globales.gRutaBitacora))
            {
                System.Windows.Forms.DialogResult resultado = System.Windows.Forms.MessageBox.Show("Ya existe el archivo de bitácora. ¿Desea sobrescribirlo?", "Bitácora", System.Windows.Forms.MessageBoxButtons.YesNo);
                if (resultado == System.Windows.Forms.DialogResult.Yes)//the user decides to delete it otherwise the process is canceled
                    File.Delete(Globales.gRutaBitacora);
                else if (resultado == System.Windows.Forms.DialogResult.No)
                {
                    System.Windows.Forms.MessageBox.Show("El proceso genera bitácora, es necesario modificar ruta y/o nombre del archivo para no sobrescribir la bitácora existente");
                    // False tells the caller to stop, so the existing log is kept untouched.
                    ok = false;
                }
            }
            return ok;
        }

        public string CreaArchivo(string aRuta, string aNombreArchivo)
        {
            try
            {
                // Path and name are joined with no separator, so aRuta must already end with one;
                // opening and closing the writer creates an empty file or empties an existing one.
                StreamWriter vArchivo = new StreamWriter(aRuta + aNombreArchivo);
                vArchivo.Close();
                return "";
            }
            catch (Exception e)
            {
                // The full exception text, not only its message, is returned as the error.
                return e.ToString();
            }
        }

        /// <summary>
        /// Returns the whole file as one string; on failure the exception text comes back in its
        /// place.
        /// </summary>
        public string LeerContenido(string aRuta)
        {
            string vTexto = "";
            try
            {
                StreamReader vArchivo = new StreamReader(aRuta);
                vTexto = vArchivo.ReadToEnd();
                vArchivo.Close();
                return vTexto;
            }
            catch (Exception e)
            {
                return e.ToString();
            }
        }

        public static string EscribirContenido(string aRuta, string aContenido)
        {
            try
            {
                // False overwrites any existing content instead of appending to it.
                StreamWriter vArchivo = new StreamWriter(aRuta, false);
                vArchivo.Write(aContenido);
                vArchivo.Close();
                return "";
            }
            catch (Exception e)
            {
                return e.ToString();
            }
        }

        /// <summary>
        /// writes bitácora
        /// </summary>
        public static string EscribirBitácora(string aRuta, string aContenido)
        {
            try
            {
                // True appends, so repeated calls add to the same log; text is written as UTF-8.
                using (StreamWriter vArchivo = new StreamWriter(aRuta, true, System.Text.Encoding.UTF8))
                {
                    // Each pipe-separated part becomes its own line: "a|b" writes the lines "a"
                    // and "b", and text with no pipe is written as one line.
                    string[] lineas = aContenido.Split('|');
                    foreach (string s in lineas)
                    {
                        vArchivo.WriteLine(s);
                    }
                    vArchivo.Close();
                }
                return "";
            }
            catch (Exception e)
            {
                return e.ToString();
            }
        }

        public static void AbrirArchivoBlockNotas(string aRuta)
        {
            // Starts Notepad with the path as its argument and does not wait for it to close.
            Process.Start("notepad", aRuta);
        }

        public static Boolean ExisteArchivo(string aRuta)
        {
            return File.Exists(aRuta);
        }

        /// <summary>
        /// builds the xml document that keeps the record counters
        /// </summary>
        public static XDocument ConstruyeXmlRegistros()
        {
            // All four counters start as the text "0" under a single Registros root.
            return new XDocument(
                new XElement("Registros",
                    new XElement("RegistroActualEmitido", "0"),
                    new XElement("TotalRegistrosEmitido", "0"),
                    new XElement("RegistroActualRecibido", "0"),
                    new XElement("TotalRegistrosRecibido", "0")));
        }

        /// <summary>
        /// writes a value in the given node of the record counters file
        /// </summary>
        public static string EscribeValorRegistros(string aNodo, string aValor, string aRutaArchivo)
        {
            XDocument vXml = XDocument.Load(aRutaArchivo);
            // aNodo must name a direct child of Registros, such as "TotalRegistrosEmitido"; with
            // an unknown name Element returns null and the assignment throws, and errors from
            // loading or editing here are not turned into a returned string.
            vXml.Element("Registros").Element(aNodo).Value = aValor;
            // The whole document is rewritten through EscribirContenido, whose "" or exception
            // text is passed back.
            return EscribirContenido(aRutaArchivo, vXml.ToString());
        }

        public static string LimpiaBitacora(string aRuta)
        {
            // A missing file is not an error and gives ""; only IOException from the delete is
            // caught.
            if (File.Exists(aRuta))
            {
                try
                {
                    File.Delete(aRuta);
                }
                catch (IOException e)
                {
                    return e.ToString();
                }
            }
            return "";
        }
    }
}
