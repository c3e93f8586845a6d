using ReconciliationService.Model;
using ReconciliationService.util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReconciliationService.handlers
{
    /// <summary>
    /// Settings step of the tick: each settings reader of Global, then its setter; a setter whose
    /// reader returned null is skipped, so Global keeps the values of the last good read.
    /// </summary>
    public class SettingsHandler
    {
        public void loadSettings(Global global)
        {
            ReconciliationConfig recConfig = global.getReconciliationConfig();
            if (recConfig != null)
            {
                Dictionary<String, Object> recConfigUtilities = ModelDictionary.toDictionary(recConfig);
                // The model names the delay srv_MsTimeDelay; the setter reads it as srv_TimerDelay.
                recConfigUtilities["srv_TimerDelay"] = recConfig.srv_MsTimeDelay;
                global.setRecConfigUtilities(recConfigUtilities);
            }

            SysConfig sysConfig = global.getSysConfig();
            if (sysConfig != null)
            {
                global.setSysConfigUtilities(ModelDictionary.toDictionary(sysConfig));
            }

            SMSConfig smsConfig = global.getSMSConfig();
            if (smsConfig != null)
            {
                global.setSMSConfigUtilities(ModelDictionary.toDictionary(smsConfig).ToDictionary(v => v.Key, v => Convert.ToString(v.Value)));
            }

            JCCConfig jccConfig = global.getJCCConfig();
            if (jccConfig != null)
            {
                global.setJCCConfig(ModelDictionary.toDictionary(jccConfig, "JCC"));
            }

            List<Utility> appUtilities = global.getAppUtilities();
            if (appUtilities != null)
            {
                // Production rows go in under PRODUCTION_ before their key, as the setters read them.
                Dictionary<String, String> utilities = new Dictionary<String, String>();
                foreach (Utility utility in appUtilities)
                {
                    utilities[(utility.isProduction ? "PRODUCTION_" : "") + utility.utilityKey] = utility.utilityValue;
                }
                global.setUtilities(utilities);
                global.setAccounts(utilities);
            }

            String isProduction = global.isServiceOnProduction();
            if (isProduction.Equals("True") || isProduction.Equals("False"))
            {
                global.setServiceUtilities(new Dictionary<String, Object> { { "isProduction", isProduction } });
            }

            global.setBanksDB(global.getBankNamesDB(), global.getBankAccountsDB());
            global.Log("WorkProcess", "SETTINGS", global.getMemberVariables(), DateTime.Now);
        }
    }
}
