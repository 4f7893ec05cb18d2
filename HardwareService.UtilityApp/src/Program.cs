/*
 * Starts the tray utility once per mutex name. A named mutex blocks a second instance; otherwise a
 * device is created, connected, and handed to CustomApplicationContext, whose message loop runs
 * until exit.
 */
namespace HardwareService.UtilityApp
{
    using System;
    using System.Threading;
    using System.Windows.Forms;
    using ClientLib;
    using Logger = Utility.Logging.Logger;

    internal static class Program
    {
        private static Mutex mutex = new Mutex( true, @"TobiiPeltemexHardwareServiceUtility" );

        [STAThread]
        private static void Main()
        {
            // Prevent multiple instances of the utility
            if ( mutex.WaitOne( TimeSpan.Zero, true ) )
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault( false );

                try
                {
                    HardwareDevice device = new HardwareDevice();
                    device.ConnectToWCF();
                    // Application.Run blocks until the context ends. Any exception from device
                    // setup, connection or the loop is shown in a message box before the mutex is
                    // released.
                    Application.Run( new CustomApplicationContext( device ) );
                }
                catch ( Exception ex )
                {
                    MessageBox.Show( ex.Message, @"Program Terminated Unexpectedly", MessageBoxButtons.OK, MessageBoxIcon.Error );
                }

                mutex.ReleaseMutex();
            }
            else
            {
                Logger.Error( "An instance of the Hardware Service Utility is already running." );
            }
        }
    }
}
