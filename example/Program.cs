using System;
using System.Windows.Forms;
using FWupdaterLibrary;

/// <summary>
/// The one short example of a caller: updates the firmware with the built-in script.
/// Usage: example PORT FILE
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: example PORT FILE");
            return 2;
        }

        FW_updater updater = new FW_updater();
        bool finished = false;
        updater.Logupdated += (sender, e) =>
        {
            foreach (FW_updater_message message in updater.read_log())
            {
                Console.WriteLine(message.message);
                if (message.message_type == FW_updater_message.WNG)
                {
                    Application.ExitThread();
                }
            }
        };
        updater.SequenceBlockStatusUpdated += (sender, e) =>
        {
            Console.WriteLine("HStatus " + updater.HStatus);
            if (updater.HStatus == 100)
            {
                finished = true;
                Application.ExitThread();
            }
        };

        updater.File_name = args[1];
        // Setting the name opens the port at once; a port that cannot open is logged.
        updater.Port_name = args[0];
        updater.start();
        // The Windows Forms timer that drives the sequence ticks only while messages are pumped;
        // a start that was refused left HStatus at 100.
        if (updater.HStatus < 100)
        {
            Application.Run();
        }
        return finished ? 0 : 1;
    }
}
