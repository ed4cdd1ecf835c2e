/*
 * Hosts the program as a Windows service. OnStart runs the blocking ServiceThread loop on a
 * separate thread so that it can return to the service manager. OnStop only signals that loop to
 * end. If starting fails, the error is logged, and the service is stopped and the process exits.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace GTRestarter
{
    public class Service : ServiceBase
    {
        public static logger L = new logger();
        Thread t_ss;
        ServiceThread ss;
        private IContainer components = null;

        public Service()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            try
            {
                ss = new ServiceThread();
                this.t_ss = new System.Threading.Thread(new ThreadStart(ss.startService));
                t_ss.Start();
               
                L.log("<SERVICE STARTED>", true);
            }
            catch (Exception e)
            {
                L.log("<SERVICE NOT STARTED>" + e, true);
                Stop();
                System.Environment.Exit(0);
            }
        }

        protected override void OnStop()
        {
            // This returns at once; the worker thread ends on its own after its current sleep.
            ss.stopService();
            L.log("<SERVICE STOPPED>", true);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "EvviTra - SQL Tool";
        }
    }
}
