/*
 * Starts the process by publishing cTFCmanager as a remoting singleton named cTFCmanager.soap on
 * TCP port 12500, then runs frmSocket on the UI thread. The form is kept in a static field so the
 * manager's receive thread can log to it.
 */
using System;
using System.Windows.Forms;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
namespace tfcSocket
{
 static class Program
    {
     public static frmSocket pFormSocket;
     /// <summary>
        /// Punto de entrada principal para la aplicación.
        /// </summary>
        [STAThread]
        static void Main()
        {
          
            TcpChannel channel = new TcpChannel(12500);
            ChannelServices.RegisterChannel(channel, false);
            System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(cTFCmanager), "cTFCmanager.soap", System.Runtime.Remoting.WellKnownObjectMode.Singleton);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            pFormSocket = new frmSocket();
            Application.Run(pFormSocket);
        }
    }
}
