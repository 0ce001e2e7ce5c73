using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace CambiaEstado.Tests
{
    /// <summary>
    /// Test helper run as its own process ("CambiaEstado.Tests.exe answers args..."): starts
    /// CambiaEstado.exe in a domain with its own App.config, prints each window it shows
    /// ("FORM|title|text") and answers it with the next button of answers (text or name).
    /// </summary>
    public class Driver : MarshalByRefObject
    {
        public static void Main(string[] args)
        {
            // A window left unanswered would wait for ever.
            new System.Threading.Timer(_ => { Console.WriteLine("TIMEOUT"); Environment.Exit(1); }, null, 60000, Timeout.Infinite);
            string exe = AppDomain.CurrentDomain.BaseDirectory + "CambiaEstado.exe";
            var domain = AppDomain.CreateDomain("CambiaEstado", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = exe + ".config" });
            var driver = (Driver)domain.CreateInstanceFromAndUnwrap(typeof(Driver).Assembly.Location, typeof(Driver).FullName);
            driver.Run(exe, args[0].Split(','), args.Skip(1).ToArray());
        }

        public void Run(string exe, string[] answers, string[] args)
        {
            var queue = new Queue<string>(answers);
            new Thread(() =>
            {
                var seen = new HashSet<Form>();
                while (true)
                {
                    Thread.Sleep(100);
                    try
                    {
                        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                            if (form.IsHandleCreated && form.Visible && seen.Add(form))
                                form.BeginInvoke(new MethodInvoker(() => Answer(form, queue.Count > 0 ? queue.Dequeue() : null)));
                    }
                    catch (InvalidOperationException) { } // the list changed while read: read it again
                }
            }) { IsBackground = true }.Start();
            AppDomain.CurrentDomain.ExecuteAssembly(exe, args);
        }

        static void Answer(Form form, string answer)
        {
            // A message box draws its text itself (Mono keeps it in msgbox_text); other windows show it in labels.
            object text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form)
                ?? string.Join(" ", form.Controls.OfType<Label>().Select(l => l.Text));
            Console.WriteLine("FORM|" + form.Text + "|" + text.ToString().Replace("\r\n", " "));
            Console.Out.Flush();
            var button = form.Controls.OfType<Button>().FirstOrDefault(b => answer != null && (b.Text == answer || b.Name == answer || b.DialogResult.ToString() == answer));
            if (button != null) button.PerformClick();
        }
    }
}
