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
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The whole update runs inside the form's Load handler, so this blocks until the form
            // closes.
            Application.Run(new GarlaLixUpdate());
        }
    }
}
