/*
 * Runs as a Windows service that calls WorkProcess on a timer: the constructor builds the timer
 * with the configured default delay, OnStart enables it and OnStop disables it.
 */
using ReconciliationService.handlers;
using ReconciliationService.util;
using System.ServiceProcess;
using System.Timers;

namespace ReconciliationService
{
    public partial class ixriRio_Reconciliation : ServiceBase
    {
        private Timer timer;
        public int timerTick;        
        private System.ComponentModel.IContainer components = null;

        protected override void OnStart(string[] args)
        {
            timer.Enabled = true;
        }

        protected override void OnStop()
        {
            // Asks the service controller to allow 10000 ms more before the stop must finish.
            this.RequestAdditionalTime(10000);
            timer.Enabled = false;
        }

        public ixriRio_Reconciliation()
        {
            InitializeComponent();
            timer = new Timer(Global.getInstance().defaultTimerDelay);
            timer.Elapsed += new ElapsedEventHandler(WorkProcess);
        }
    }
}
