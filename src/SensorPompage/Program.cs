/*
 * Starts the Windows Forms main window and runs its message loop. A NullReferenceException or
 * NPlotException that escapes the loop is logged through PompageLogger, after which Main returns
 * and the process ends. Other exceptions are not caught here.
 */
using System;
using System.Windows.Forms;
using Serilog;
using Serilog.Events;

namespace SensorPompage
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(new MainForm());
            }
            catch (NullReferenceException ex)
            {
                PompageLogger.log.Write(LogEventLevel.Error, ex.Message, ex.HelpLink, System.DateTime.Now);
            }
            catch (NPlot.NPlotException ex)
            {
                PompageLogger.log.Write(LogEventLevel.Error, ex.Message, ex.HelpLink, System.DateTime.Now);
            }
        }
    }
}
