using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;

namespace GTRestarter
{
    static class Program
    {
        public static logger L = new logger();

        static void Main()
        {

            Settings setting = new Settings();
            // Started by hand it only registers the service and exits; ServiceBase.Run is reached
            // only under the service manager.
            if (Environment.UserInteractive)
            {
                //Überprüfung ob servicefile schon vorhanden ist
                ServiceController[] services = ServiceController.GetServices();
                // Matches on display name, so changing displayname in config makes an existing
                // service go unnoticed and sc create runs again.
                ServiceController service = services.Where(s => s.DisplayName == setting.displayname).FirstOrDefault();
       
                //WENN NULL DANN SERVICE nicht GEFUNDEN ERSTELLE SERVICE
                if (service == null)
                {
                    L.log("<NO SERVICE FOUND | UPLOADING SERVICE>", true);
                    Process process = new Process();
                    ProcessStartInfo processStartInfo = new ProcessStartInfo();                   
                    processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    processStartInfo.FileName = "sc.exe";
                    // sc.exe needs a space after each "name=" option; the service is registered to
                    // this assembly's path, quoted inside binPath so that a path with spaces stays one program.
                    processStartInfo.Arguments = string.Format("create \"{1}\" binPath= \"\\\"{0}\\\"\" DisplayName= \"{2}\" start= {3}", Assembly.GetExecutingAssembly().Location, setting.servicename, setting.displayname, setting.starttype);
                    process.StartInfo = processStartInfo;
                    // Does not wait for sc.exe or check its exit code, so the message shows even
                    // when creation fails.
                    process.Start();

                    MessageBox.Show("<SERVICE UPLOAD ONLY OK>");
                    L.log("<SERVICE UPLOAD ONLY OK>", true);
                    Environment.Exit(0);
                }
                else
                {
                    MessageBox.Show("<SERVICE ALREADY UPLOADED, START FROM SERVICEMANAGER>");
                    L.log("<NOT STARTED AS SERVICE>", true);
                    Environment.Exit(0);
                }
            }

            // If this is Interactive, this is skipped.
            //Starts the Service

            ServiceBase[] ServicesToRun = new ServiceBase[] { new Service() };
			ServiceBase.Run(ServicesToRun);
            
        }
    }
}
