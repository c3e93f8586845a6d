using System;
using System.Timers;

namespace ReconciliationService
{
    public partial class ixriRio_Reconciliation
    {
        private readonly object tickLock = new object();

        /// <summary>
        /// One timer tick: loads the settings into Global, then, only when this instance is the
        /// active one, reconciles wallet transactions and the card acquirer's window. A tick that
        /// finds the previous one still running returns at once, so ticks never overlap, and the
        /// tick never enables the timer, so OnStop's stop holds.
        /// </summary>
        public void WorkProcess(object sender, ElapsedEventArgs e)
        {
            if (!System.Threading.Monitor.TryEnter(tickLock))
            {
                return;
            }
            Global global = Global.getInstance();
            try
            {
                timerTick++;
                new handlers.SettingsHandler().loadSettings(global);
                if (global.srv_TimerDelay > 0)
                {
                    timer.Interval = global.srv_TimerDelay;
                }

                if (!global.checkSrvMaintenanceAndProcess())
                {
                    return;
                }
                new handlers.WalletReconciliationHandler().reconcile(global);
                new handlers.JCCReconciliationHandler().reconcile(global);
            }
            catch (Exception ex)
            {
                global.Log("WorkProcess", "ERROR", "Tick " + timerTick + " - Exception message : " + ex.Message, DateTime.Now);
            }
            finally
            {
                System.Threading.Monitor.Exit(tickLock);
            }
        }
    }
}
