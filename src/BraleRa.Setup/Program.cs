/*
 * Entry point: /uninstall selects removal and /quiet runs Installer without a window, returning 0
 * on success or 1 after writing the exception to standard error; otherwise SetupForm is shown and
 * 0 is returned.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace BraleRa.Setup;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();

        var quiet = args.Contains("/quiet");
        var remove = args.Contains("/uninstall");

        if (!quiet)
        {
            Application.Run(new SetupForm(remove));
            return 0;
        }

        try
        {
            if (remove)
                Installer.Uninstall();
            else
                Installer.Install();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            return 1;
        }
    }
}
