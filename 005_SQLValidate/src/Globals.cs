/*
 * Reads the command-line arguments into the shared Globals fields and runs the version check. One
 * argument sets only the output folder, and the connection details then come from config files.
 * Four or more arguments also supply the instance, user and password. With two or three arguments
 * nothing runs.
 */
namespace SQLValidate
{
    class Program {
        static void Main(string[] args) {
            if (args.Length == 1) {
                Globals.rutaApp = args[0];
                var objAddServices = new sqlProvider();                
                objAddServices.validateProductVersion();
            }

            if (args.Length > 3) {
                Globals.rutaApp = args[0];
                Globals.instanciaBDADD = args[1];
                Globals.usuarioBDADD = args[2];
                Globals.passBDADD = args[3];
                var objAddServices = new sqlProvider(Globals.instanciaBDADD, Globals.usuarioBDADD, Globals.passBDADD);
                objAddServices.validateProductVersion();
            }
        }

        public class Globals
        {
            public static string instanciaBDADD = "";
            public static string usuarioBDADD = "";
            public static string passBDADD = "";
            /// <summary>
            /// sqlProvider appends result file names directly to this value, so it must end with a
            /// path separator.
            /// </summary>
            public static string rutaApp = ""; 
        }
    }
}
