namespace GarlaLix
{
    using System;
    using System.Windows.Forms;
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Costura.AssemblyLoader.Attach();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The whole update runs inside the form's Load handler, so this blocks until the form
            // closes.
            try
            {
                Application.Run(new GarlaLixUpdate());
            }
            catch (ObjectDisposedException)
            {
                // Mono disposes a form closed in its Load handler before Run shows it; the update has run.
            }
        }
    }
}
