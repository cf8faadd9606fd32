using System;
using System.Configuration;
using System.ServiceModel;
using System.Windows.Forms;
using Microsoft.Live;
using PhoneServiceF;
using SkyDriveAPI;

namespace PhoneServiceWF
{
    static class Program
    {
        /// <summary>
        /// Reads the config, loads Documents, schedules the jobs and watches the folders, then
        /// serves the phone's queries until the program ends.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Watcher watcher = new Watcher();
            // Set after the watchers have started, as the setter asks.
            watcher.LiveClient = new LiveConnectClient();

            ServiceHost host = new ServiceHost(typeof(IntexReptServBL));
            host.AddServiceEndpoint(typeof(IIntexWPServiceBL), new BasicHttpBinding(), ConfigurationManager.AppSettings["ServiceUri"]);
            host.Open();

            Application.Run();
            GC.KeepAlive(watcher);
        }
    }
}
