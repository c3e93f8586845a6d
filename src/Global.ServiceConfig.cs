/*
 * Reads configuration rows from SQL Server into model objects and coordinates a group of
 * reconciliation service instances registered in REC_SrvDetails. Each instance records a heartbeat
 * there and may take over from a stalled peer according to priority. Every database method follows
 * the same pattern: create a fresh SqlConnection from a connection string field, run one command,
 * map columns with DBNull defaults, close, and write START/END/ERROR entries through Log. Failures
 * are caught and reported through the return value (null or "error") instead of being thrown.
 * checkSrvMaintenanceAndProcess drives the coordination: it calls updateService to stamp its own
 * heartbeat, getReconciliationServicesDetails to load every peer, and then updateService and
 * pushBOModuleNotification to switch statuses and record alerts. Fields such as conString,
 * srvName, isTrace, srv_autoSwitch and srv_minutesToNotifyMaintenance are shared state of the
 * partial class Global.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Data.Sql;
using System.Web;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using ReconciliationService.Model;
using System.ServiceProcess;

namespace ReconciliationService
{
    public partial class Global

    {

        /// <summary>
        /// Loads the newest REC_Config row into a ReconciliationConfig. When the table is empty it
        /// returns an object holding only defaults (0, false, DateTime.MinValue), not null. Null is
        /// returned only when opening, querying or parsing throws, for example when a date column
        /// is not in the 14-digit yyyyMMddHHmmss form.
        /// </summary>
        public ReconciliationService.Model.ReconciliationConfig getReconciliationConfig()
        {
            ReconciliationService.Model.ReconciliationConfig result = null;
            SqlCommand dbCommand = null;
            SqlConnection dbConnection = null;
            SqlDataReader dbReader = null;
            try
            {

                Log("getReconciliationConfig", "START", "No Parameters are available", DateTime.Now);

                dbConnection = new SqlConnection(conString);

                dbCommand = new SqlCommand();
                result = new ReconciliationService.Model.ReconciliationConfig();

                // TOP 1 with ORDER BY id DESC selects the row with the largest id, so the active
                // configuration is whichever row has the highest id.
                string query = "select top 1 * from REC_Config order by id desc";
                dbCommand.Connection = dbConnection;
                // A freshly constructed SqlConnection starts Closed, so this branch does not run
                // here; the same guard repeats in every method of this file.
                if (dbConnection != null)
                {

                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }

                // With tracing on, the "Opened" entry is written just before Open is called, so it
                // is logged even if Open then throws.
                if (isTrace)
                {
                    Log("getReconciliationConfig", "DBConnection", "Opened", DateTime.Now);
                    dbConnection.Open();
                }
                else
                {
                    dbConnection.Open();
                }

                dbCommand.CommandText = query;
                dbReader = dbCommand.ExecuteReader();

                // The query returns at most one row, but the loop assigns every field for each row
                // read, so only the last row read would survive.
                if (dbReader.HasRows)
                {
                    while (dbReader.Read())
                    {
                        // Every column follows the same rule: DBNull maps to a type default, and
                        // otherwise the text form is parsed again, so a non-numeric value throws
                        // and the whole method returns null.
                        result.id = dbReader["id"] == DBNull.Value ? 0 : int.Parse(dbReader["id"].ToString());
                        result.srv_MsTimeDelay = dbReader["srv_MsTimeDelay"] == DBNull.Value ? 0 : int.Parse(dbReader["srv_MsTimeDelay"].ToString());
                        // Dates are stored as text. DBNull and "" both become DateTime.MinValue,
                        // and any other value must match yyyyMMddHHmmss exactly (14 digits, no
                        // separators) or ParseExact throws.
                        result.dateCreated = dbReader["dateCreated"] == DBNull.Value ? DateTime.MinValue : dbReader["dateCreated"].ToString().Equals("")?DateTime.MinValue : DateTime.ParseExact(dbReader["dateCreated"].ToString(), "yyyyMMddHHmmss", null);
                        result.dateTreated = dbReader["dateTreated"] == DBNull.Value ? DateTime.MinValue : dbReader["dateTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dbReader["dateTreated"].ToString(), "yyyyMMddHHmmss", null);
                        result.cashIN_HoursToExpiry = dbReader["cashIN_HoursToExpiry"] == DBNull.Value ? 0 : int.Parse(dbReader["cashIN_HoursToExpiry"].ToString());
                        result.extTrsf_HoursToExpiry = dbReader["extTrsf_HoursToExpiry"] == DBNull.Value ? 0 : int.Parse(dbReader["extTrsf_HoursToExpiry"].ToString());
                        result.walletToExit_DaysToExpiry = dbReader["walletToExit_DaysToExpiry"] == DBNull.Value ? 0 : int.Parse(dbReader["walletToExit_DaysToExpiry"].ToString());
                        result.srv_minutesToNotifyMaintenance = dbReader["srv_minutesToNotifyMaintenance"] == DBNull.Value ? 0 : int.Parse(dbReader["srv_minutesToNotifyMaintenance"].ToString());
                        // bool.Parse accepts only "True" or "False" in any letter case. A SQL bit
                        // column comes back as a bool whose ToString gives exactly those words,
                        // while a stored text "1" would throw.
                        result.srv_autoSwitch = dbReader["srv_autoSwitch"] == DBNull.Value ? false : bool.Parse(dbReader["srv_autoSwitch"].ToString());
                        result.extCashInLimitExceeded_DaysToExpiry = dbReader["extCashInLimitExceeded_DaysToExpiry"] == DBNull.Value ? 0 : int.Parse(dbReader["extCashInLimitExceeded_DaysToExpiry"].ToString());
                        result.sendSMSToReceiver = dbReader["sendSMSToReceiver"] == DBNull.Value ? false : bool.Parse(dbReader["sendSMSToReceiver"].ToString());
                        result.limitExceeded_HoursToRemind = dbReader["limitExceeded_HoursToRemind"] == DBNull.Value ? 0 : int.Parse(dbReader["limitExceeded_HoursToRemind"].ToString());
                    }
                }


                // The connection is closed here and again in finally; the finally block checks
                // State first, so the second close is skipped.
                dbConnection.Close();
                if (isTrace) { Log("getReconciliationConfig", "DBConnection", "Closed", DateTime.Now); }
                // Unlike getJCCConfig and getSMSConfig, nothing is masked before this result is
                // serialized into the log.
                Log("getReconciliationConfig", "END", "Returned Configuration : " + serializeToJSON(result), DateTime.Now);
                return result;



            }
            catch (Exception ex)
            {
                Log("getReconciliationConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // Callers receive null on any failure and must null-check before reading fields.
                return null;
            }
            finally
            {

                // Runs on both the success and failure paths; the State check leaves alone a
                // connection that never opened or was already closed.
                if (dbConnection != null)
                {
                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the newest JCCPay_Config row, ordering by the table's first column because no
        /// column name is given. Text columns default to "" and PaymentInterval to 0 when null. An
        /// empty table gives an empty JCCConfig, and an exception gives null.
        /// </summary>
        public ReconciliationService.Model.JCCConfig getJCCConfig()
        {
            ReconciliationService.Model.JCCConfig result = null;
            SqlCommand dbCommand = null;
            SqlConnection dbConnection = null;
            SqlDataReader dbReader = null;
            try
            {

                Log("getJCCConfig", "START", "No Parameters are available", DateTime.Now);

                dbConnection = new SqlConnection(conString);

                dbCommand = new SqlCommand();
                result = new ReconciliationService.Model.JCCConfig();

                string query = "select top 1 * from JCCPay_Config order by 1 desc";
                dbCommand.Connection = dbConnection;
                if (dbConnection != null)
                {

                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getJCCConfig", "DBConnection", "Opened", DateTime.Now);
                    dbConnection.Open();
                }
                else
                {
                    dbConnection.Open();
                }

                dbCommand.CommandText = query; 
                dbReader = dbCommand.ExecuteReader();

                if (dbReader.HasRows)
                {
                    while (dbReader.Read())
                    {
                        result.MerchantID = dbReader["MerchantID"] == DBNull.Value ? "" : dbReader["MerchantID"].ToString();
                        result.AcquiererId = dbReader["AcquiererId"] == DBNull.Value ? "" : dbReader["AcquiererId"].ToString();
                        result.Password = dbReader["Password"] == DBNull.Value ? "" : dbReader["Password"].ToString();
                        result.RecDay = dbReader["RecDay"] == DBNull.Value ? "" : dbReader["RecDay"].ToString();
                        result.RecTime = dbReader["RecTime"] == DBNull.Value ? "" : dbReader["RecTime"].ToString();
                        result.LastRecDateFrom = dbReader["LastRecDateFrom"] == DBNull.Value ? "" : dbReader["LastRecDateFrom"].ToString();
                        result.LastRecDateTo = dbReader["LastRecDateTo"] == DBNull.Value ? "" : dbReader["LastRecDateTo"].ToString();
                        // PaymentInterval is the only numeric column here; a non-integer value
                        // throws, and the method returns null.
                        result.PaymentInterval = dbReader["PaymentInterval"] == DBNull.Value ? 0 : int.Parse(dbReader["PaymentInterval"].ToString());

                    }
                }


                dbConnection.Close();
                if (isTrace) { Log("getJCCConfig", "DBConnection", "Closed", DateTime.Now); }
                // The password is swapped for "***" only while the log text is built and is
                // restored afterwards, so the returned object still carries the stored value. The
                // serialization must stay between these two assignments for the mask to apply.
                string storedPassword = result.Password;
                result.Password = "***";
                string loggedConfig = serializeToJSON(result);
                result.Password = storedPassword;
                Log("getJCCConfig", "END", "Returned Configuration : " + loggedConfig, DateTime.Now);
                return result;



            }
            catch (Exception ex)
            {
                // An error here loses the whole configuration: the caller gets null, not a partly
                // filled object.
                Log("getJCCConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {

                if (dbConnection != null)
                {
                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Loads the newest SysConfig row. TranSimulationTimeMinutely and
        /// MaxInwardTranSimulationTimeMinutely are parsed as short, so values outside -32768..32767
        /// throw and the method returns null.
        /// </summary>
        public ReconciliationService.Model.SysConfig getSysConfig()
        {
            ReconciliationService.Model.SysConfig result = null;
            SqlCommand dbCommand = null;
            SqlConnection dbConnection = null;
            SqlDataReader dbReader = null;
            try
            {

                Log("getSysConfig", "START", "No Parameters are available", DateTime.Now);

                dbConnection = new SqlConnection(conString);

                dbCommand = new SqlCommand();
                result = new ReconciliationService.Model.SysConfig();

                string query = "select top 1 * from SysConfig order by id desc";
                dbCommand.Connection = dbConnection;
                if (dbConnection != null)
                {

                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getSysConfig", "DBConnection", "Opened", DateTime.Now);
                    dbConnection.Open();
                }
                else
                {
                    dbConnection.Open();
                }

                dbCommand.CommandText = query;
                dbReader = dbCommand.ExecuteReader();

                if (dbReader.HasRows)
                {
                    while (dbReader.Read())
                    {
                        // The DBNull test uses "ID" and the read uses "id". The SqlDataReader
                        // indexer falls back to a case-insensitive name match, so both resolve to
                        // the same column.
                        result.ID = dbReader["ID"] == DBNull.Value ? 0 : int.Parse(dbReader["id"].ToString());
                        result.TranSimulationTimeMinutely = dbReader["TranSimulationTimeMinutely"] == DBNull.Value ? (short)0 : short.Parse(dbReader["TranSimulationTimeMinutely"].ToString());
                        // mobileNbrsToAlert is kept as the raw stored string; no splitting or
                        // validation happens here.
                        result.mobileNbrsToAlert = dbReader["mobileNbrsToAlert"] == DBNull.Value ? "" : dbReader["mobileNbrsToAlert"].ToString();

                        result.MaxInwardTranSimulationTimeMinutely = dbReader["MaxInwardTranSimulationTimeMinutely"] == DBNull.Value ? (short)0 : short.Parse(dbReader["MaxInwardTranSimulationTimeMinutely"].ToString());
                    }
                }


                dbConnection.Close();
                if (isTrace) { Log("getSysConfig", "DBConnection", "Closed", DateTime.Now); }
                Log("getSysConfig", "END", "Returned Configuration : " + serializeToJSON(result), DateTime.Now);
                return result;



            }
            catch (Exception ex)
            {
                Log("getSysConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {

                if (dbConnection != null)
                {
                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Loads the newest SMS_Config row into SMSConfig, with text fields defaulting to "" when
        /// null. As with the other getters, an empty table gives an empty object and an exception
        /// gives null.
        /// </summary>
        public ReconciliationService.Model.SMSConfig getSMSConfig()
        {
            ReconciliationService.Model.SMSConfig result = null;
            SqlCommand dbCommand = null;
            SqlConnection dbConnection = null;
            SqlDataReader dbReader = null;
            try
            {

                Log("getSMSConfig", "START", "No Parameters are available", DateTime.Now);

                dbConnection = new SqlConnection(conString);

                dbCommand = new SqlCommand();
                result = new ReconciliationService.Model.SMSConfig();

                string query = "select top 1 * from SMS_Config order by id desc";
                dbCommand.Connection = dbConnection;
                if (dbConnection != null)
                {

                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getSMSConfig", "DBConnection", "Opened", DateTime.Now);
                    dbConnection.Open();
                }
                else
                {
                    dbConnection.Open();
                }

                dbCommand.CommandText = query;
                dbReader = dbCommand.ExecuteReader();

                if (dbReader.HasRows)
                {
                    while (dbReader.Read())
                    {
                        // A DBNull ID becomes 0, the same value as an empty table, so ID alone
                        // cannot tell those two cases apart.
                        result.ID = dbReader["ID"] == DBNull.Value ? 0 : int.Parse(dbReader["ID"].ToString());
                        result.SMSSender = dbReader["SMSSender"] == DBNull.Value ? "" : dbReader["SMSSender"].ToString();
                        result.SMSPassword = dbReader["SMSPassword"] == DBNull.Value ? "" : dbReader["SMSPassword"].ToString();
                        result.SMSUsername = dbReader["SMSUsername"] == DBNull.Value ? "" : dbReader["SMSUsername"].ToString();
                        result.SMSSenderID = dbReader["SMSSenderID"] == DBNull.Value ? "" : dbReader["SMSSenderID"].ToString();
                    }
                }


                dbConnection.Close();
                if (isTrace) { Log("getSMSConfig", "DBConnection", "Closed", DateTime.Now); }
                // Uses the same masking as getJCCConfig: SMSPassword is "***" only in the logged
                // JSON and is restored before returning.
                string storedPassword = result.SMSPassword;
                result.SMSPassword = "***";
                string loggedConfig = serializeToJSON(result);
                result.SMSPassword = storedPassword;
                Log("getSMSConfig", "END", "Returned Configuration : " + loggedConfig, DateTime.Now);
                return result;



            }
            catch (Exception ex)
            {
                Log("getSMSConfig", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {

                if (dbConnection != null)
                {
                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }
            }
        }



        /// <summary>
        /// A status counts as active only when it equals "ON" after trimming and upper-casing, so "
        /// on " passes and "ONLINE" or "" do not. A null status would throw, but
        /// getReconciliationServicesDetails maps DBNull to "".
        /// </summary>
        private bool doContinueProcess(string status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }

        /// <summary>
        /// Reads isProduction for the row whose srv_name equals this instance's srvName. It returns
        /// "True" or "False", "" when no row matches or the value is null, and "error" when
        /// anything throws; callers compare these strings.
        /// </summary>
        public string isServiceOnProduction()
        {
            string result = "";
            SqlCommand dbCommand = null;
            SqlConnection dbConnection = null;
            SqlDataReader dbReader = null;
            try
            {

                Log("isServiceOnProduction", "START", "No Parameters are available", DateTime.Now);

                dbConnection = new SqlConnection(conString);

                dbCommand = new SqlCommand();

                // Without TOP 1, if several rows share the name, the loop keeps overwriting result
                // and the last row read decides it.
                string query = "select * from REC_SrvDetails where srv_name=@srvName ";
                dbCommand.Connection = dbConnection;
                if (dbConnection != null)
                {

                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }

                if (isTrace)
                {
                    Log("isServiceOnProduction", "DBConnection", "Opened", DateTime.Now);
                    dbConnection.Open();
                }
                else
                {
                    dbConnection.Open();
                }


                dbCommand.CommandText = query;
                // Clear has nothing to remove on this fresh command; the name is bound as a
                // parameter, so no quoting is involved.
                dbCommand.Parameters.Clear();
                dbCommand.Parameters.AddWithValue("@srvName", srvName);
                dbReader = dbCommand.ExecuteReader();
                if (dbReader.HasRows)
                {

                    while (dbReader.Read())
                    {
                        // Parsing and then formatting normalizes the stored value to "True" or
                        // "False"; a value bool.Parse rejects throws and yields "error".
                        result =  dbReader["isProduction"] == DBNull.Value ? "" : bool.Parse(dbReader["isProduction"].ToString()).ToString();
                    }
                }


                dbConnection.Close();
                if (isTrace) { Log("isServiceOnProduction", "DBConnection", "Closed", DateTime.Now); }
                Log("isServiceOnProduction", "END", "Returned isServiceOnProduction : " + result, DateTime.Now);
                return result;



            }
            catch (Exception ex)
            {
                Log("isServiceOnProduction", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                // "error" is distinct from "", so callers can tell a failed query from a missing
                // row or null value.
                return "error";
            }
            finally
            {

                if (dbConnection != null)
                {
                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }
            }

        }

        /// <summary>
        /// Runs once per cycle to decide whether this instance should do its work. It returns true
        /// when its own row is ON or when it takes over from a stalled peer. A row is stale when
        /// srv_dateProcessed plus srv_minutesToNotifyMaintenance minutes is at or before now. With
        /// srv_autoSwitch on, a stale ON peer triggers a takeover decided by priority; with it off,
        /// each stale row only raises a notification.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            bool result = false;
            try
            {
                Log("checkSrvMaintenanceAndProcess", "START", "service name = " + srvName, DateTime.Now);

                //update the service date processed
                string updateStatus = updateService("srv_dateProcessed", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // The heartbeat uses yyyyMMddHHmmssfff, the format
                // getReconciliationServicesDetails parses. A failed update is only logged and
                // processing continues, so peers will see this instance as stale once the
                // threshold passes.
                if (updateStatus.Trim().ToLower().Equals("error") || updateStatus.Trim().ToLower().Equals("false"))
                {
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update dateProcessed for " + srvName, DateTime.Now);
                }


                //fetch all reconciliation services

                List<ReconciliationService.Model.WindowsServiceDescription> services = getReconciliationServicesDetails();
                // A null list (query failure) or an empty table skips every check and returns
                // false, so the instance does not run.
                if (services != null && services.Count != 0)
                {
                    foreach (ReconciliationService.Model.WindowsServiceDescription srv in services)
                    {
                        // This name match is trimmed and case-insensitive, while the takeover
                        // lookup below uses exact equality. Once result is true it is not
                        // recomputed, so a later row with the same name cannot turn it back off.
                        if (srv.srv_name.Trim().ToLower().Equals(srvName.Trim().ToLower()))
                        {
                            if (!result)
                                result = doContinueProcess(srv.srv_status);
                        }



                        if (srv_autoSwitch)
                        {
                            // With srv_minutesToNotifyMaintenance = 10, a peer stamped 12 minutes
                            // ago with status ON is stale, and one stamped 8 minutes ago is not. A
                            // row with no date parses as DateTime.MinValue and always counts as
                            // stale.
                            if (srv.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now && srv.srv_status.Trim().ToUpper().Equals("ON"))
                            {
                                // Finds this instance's own row by exact name to read its
                                // priority; List.Find returns the first match or null.
                                Predicate<ReconciliationService.Model.WindowsServiceDescription> findSrv = s => s.srv_name == srvName;
                                WindowsServiceDescription foundSrv = services.Find(findSrv);
                                string isUpdated = "";
                                if (foundSrv != null)
                                {
                                    // Priority 1 takes over at once: updateService sets this row
                                    // to ON and, in the same batch, sets the stale peer srv to
                                    // OFF. result becomes true even if the update reports an
                                    // error, so this instance runs regardless.
                                    if (foundSrv.priority == 1)
                                    {
                                        Log("checkSrvMaintenanceAndProcess", "RECONCILIATION SERVICES STATUS BEFORE SWITCH", serializeToJSON(services), DateTime.Now);
                                        isUpdated = updateService("srv_status", "ON", srv.srv_name);
                                        if (isUpdated.Trim().ToLower().Equals("error") || isUpdated.Trim().ToLower().Equals("false"))
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Sevice : " + srv.srv_name, DateTime.Now);
                                        }
                                        result = true;
                                    }
                                    else if (foundSrv.priority == 0)
                                    {
                                        // Priority 0 is the DBNull default set by
                                        // getReconciliationServicesDetails, so a row with an unset
                                        // priority never switches.
                                        Log("checkSrvMaintenanceAndProcess", "ERROR", "Invalid Priority 0 for current service srvname = " + srvName, DateTime.Now);
                                    }

                                    else
                                    {
                                        // For priority p > 1, each priority from 1 to p-1 is
                                        // checked in turn. Every holder found must also be stale,
                                        // and the first fresh holder stops the loop with
                                        // isSwitchOk false. For example, with p = 3, priorities 1
                                        // and 2 both stale lead to a switch, while a fresh
                                        // priority 1 does not.
                                        bool isSwitchOk = false;
                                        Predicate<ReconciliationService.Model.WindowsServiceDescription> findSrvPriority = null;
                                        WindowsServiceDescription foundSrvPriority = null;
                                        for (int j = 1; j < foundSrv.priority; j++)
                                        {
                                            // The lambda captures j, but Find runs immediately, so
                                            // each pass searches with the current value; only the
                                            // first service holding that priority is examined.
                                            findSrvPriority = s => s.priority == j;
                                            foundSrvPriority = services.Find(findSrvPriority);
                                            if (foundSrvPriority != null)
                                            {
                                                if (foundSrvPriority.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                                {
                                                    isSwitchOk = true;
                                                }
                                                else
                                                {
                                                    isSwitchOk = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // A missing priority is logged and leaves isSwitchOk
                                                // at its previous value. For p = 3, a stale priority
                                                // 1 with priority 2 missing still switches, while a
                                                // missing priority 1 with a fresh priority 2 does
                                                // not.
                                                Log("checkSrvMaintenanceAndProcess", "WARNING", "Invalid Priority Sequence - No services with priority between 1 and " + (foundSrv.priority - 1) + " were found and current service priority is not 1 - Current service will be turned ON", DateTime.Now);
                                            }

                                        }

                                        if (isSwitchOk)
                                        {
                                            // As in the priority-1 path, the stale peer is set to
                                            // OFF in the same batch, and result is true even if
                                            // the update reports an error.
                                            isUpdated = updateService("srv_status", "ON", srv.srv_name);
                                            if (isUpdated.Trim().ToLower().Equals("error") || isUpdated.Trim().ToLower().Equals("false"))
                                            {
                                                Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Service : " + srv.srv_name, DateTime.Now);
                                            }
                                            result = true;
                                        }
                                    }
                                    // Only a successful update returns "True", which lower-cases
                                    // to "true". "False", "error", and the "" left when no switch
                                    // was attempted all skip the notification.
                                    if (isUpdated.Trim().ToLower().Equals("true"))
                                    {
                                        // The table is read again here only for logging; the loop
                                        // keeps walking the list loaded before the switch, so
                                        // later rows still show their old statuses.
                                        List<ReconciliationService.Model.WindowsServiceDescription> updatedServices = getReconciliationServicesDetails();
                                        Log("checkSrvMaintenanceAndProcess", "RECONCILIATION SERVICES STATUS AFTER SWITCH", updatedServices == null ? "GetReconciliationServicesDetailsReturned NULL" : serializeToJSON(updatedServices), DateTime.Now);


                                        ModuleNotification notification = new ModuleNotification();
                                        notification.subject = "Service " + srvName + " Maintenance";
                                        // The elapsed time comes from the TimeSpan components and
                                        // drops seconds: a heartbeat 1 day, 2 hours and 5 minutes
                                        // old reads "1 Days 2 Hours 5 Minutes".
                                        notification.body = "AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (System.DateTime.Now - srv.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - srv.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + foundSrv.priority;
                                        notification.date = DateTime.Now;
                                        notification.module_name = "RECONCILIATION";
                                        notification.priority = 1;
                                        string isPushed = pushBOModuleNotification(notification);
                                        // pushBOModuleNotification returns "True", "False" or
                                        // "error". Both outcomes are logged at level ERROR and are
                                        // told apart by the NOTIFIED / NOT NOTIFIED prefix.
                                        if (isPushed.ToLower().Trim().Equals("false") || isPushed.ToLower().Equals("error"))
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (System.DateTime.Now - srv.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - srv.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + foundSrv.priority, DateTime.Now);
                                        }
                                        else
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (System.DateTime.Now - srv.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - srv.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + foundSrv.priority, DateTime.Now);
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when no row's name equals srvName exactly, for
                                    // example when the names differ only in case or spacing.
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt find current service with srvname = " + srvName, DateTime.Now);
                                }
                            }
                        }
                        else
                        {
                            // With auto-switch off, nothing changes in the table. Every stale row,
                            // whether ON or OFF, produces a new notification on each call for as
                            // long as it stays stale.
                            if (srv.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)//alert that this service for this module is down since ...
                            {
                                ModuleNotification notification = new ModuleNotification();
                                notification.subject = "Service Maintenance";
                                notification.body = "AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (System.DateTime.Now - srv.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - srv.srv_dateProcessed).Minutes + " Minutes. Service " + srv.srv_name + " status is currently " + srv.srv_status;
                                notification.date = DateTime.Now;
                                notification.module_name = "RECONCILIATION";
                                notification.priority = 1;
                                string isPushed = pushBOModuleNotification(notification);
                                if (isPushed.ToLower().Trim().Equals("false") || isPushed.ToLower().Equals("error"))
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (System.DateTime.Now - srv.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - srv.srv_dateProcessed).Minutes + " Minutes. Service " + srv.srv_name + " status is currently " + srv.srv_status, DateTime.Now);

                                }
                                else
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + srv.srv_name + " not running since " + (System.DateTime.Now - srv.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - srv.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - srv.srv_dateProcessed).Minutes + " Minutes. Service " + srv.srv_name + " status is currently " + srv.srv_status, DateTime.Now);


                                }
                            }
                        }

                    }
                }
                else
                {
                    // Logged as an error, and result stays false.
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Process will not run : services list nullOrEmpty", DateTime.Now);
                }

                Log("checkSrvMaintenanceAndProcess", "END", "Is Service On = " + result.ToString(), DateTime.Now);
                return result;



            }
            catch (Exception ex)
            {
                  // An exception inside the loop returns whatever result had been reached, so an
                  // earlier ON match still lets the instance run.
                  Log("checkSrvMaintenanceAndProcess", "ERROR", "Is Service On = " + result.ToString()  + " - Exception message : " + ex.Message, DateTime.Now);
                return result;
            }
            finally
            {

                
            }

        }

        /// <summary>
        /// Inserts one row into Modules_Notifications through LogConString, not conString, and
        /// reads the new id back through OUTPUT inserted.id. Returns "True" when the id is at least
        /// 1, "False" otherwise, and "error" on any exception.
        /// </summary>
        public string pushBOModuleNotification(ModuleNotification notification)
        {
    

            SqlCommand dbCommand = null;
            SqlConnection dbConnection = null;
            try
            {

                Log("pushBOModuleNotification", "START", "notification : " + serializeToJSON(notification), DateTime.Now);

                dbConnection = new SqlConnection(LogConString);

                dbCommand = new SqlCommand();

                string query = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead,dateGenerated) " +
                            " output inserted.id values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead,@dateGenerated) ";
                dbCommand.Connection = dbConnection;
                if (dbConnection != null)
                {

                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }

                if (isTrace)
                {
                    Log("pushBOModuleNotification", "DBConnection", "Opened", DateTime.Now);
                    dbConnection.Open();
                }
                else
                {
                    dbConnection.Open();
                }

                dbCommand.CommandText = query;

                // Every value is bound as a parameter, so subject and body text need no escaping.
                dbCommand.Parameters.Clear();
                dbCommand.Parameters.AddWithValue("@module_name", notification.module_name);
                dbCommand.Parameters.AddWithValue("@subject", notification.subject);
                dbCommand.Parameters.AddWithValue("@body", notification.body);
                dbCommand.Parameters.AddWithValue("@priority", notification.priority);
                dbCommand.Parameters.AddWithValue("@date", notification.date);
                // Every notification is stored as a pop-up and unread. dateGenerated is written as
                // a 17-digit yyyyMMddHHmmssfff string, while date keeps the caller's DateTime.
                dbCommand.Parameters.AddWithValue("@isNotificationPopUp", true);
                dbCommand.Parameters.AddWithValue("@isRead", false);
                dbCommand.Parameters.AddWithValue("@dateGenerated", System.DateTime.Now.ToString("yyyyMMddHHmmssfff"));

            
                // ExecuteScalar returns the first column of the first row, here the id from the
                // OUTPUT clause; the (int) unboxing needs that column to come back as an int, or
                // it throws and the method returns "error".
                int generatedID = (int)(dbCommand.ExecuteScalar());
                dbConnection.Close();
                string  result = (generatedID >= 1).ToString();
                if (isTrace) { Log("pushBOModuleNotification", "DBConnection", "Closed", DateTime.Now); }
                Log("pushBOModuleNotification", "END", "Notification Added :  " + result + ", GeneratedID : " + generatedID, DateTime.Now);
                return result;



            }
            catch (Exception ex)
            {
                Log("pushBOModuleNotification", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

                if (dbConnection != null)
                {
                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sets one column of this instance's REC_SrvDetails row to value. Returns "True" when at
        /// least one row changed, "False" when none did, and "error" for a rejected field name or
        /// any exception. When downSrvName is given, the same batch also sets that service's
        /// srv_status to OFF.
        /// </summary>
        private string updateService(string field, string value, string downSrvName = "")
        {


            SqlCommand dbCommand = null;
            SqlConnection dbConnection = null;
            try
            {

                Log("updateService", "START", "Parameters : field = " + field + ", value = " + value + ", srvName = " + srvName + (downSrvName.Equals("") ? "" : ", downSrvName  = " + downSrvName), DateTime.Now);

                // A column name cannot be a SQL parameter, so it is concatenated inside brackets.
                // The regex allows only a letter or underscore followed by letters, digits and
                // underscores, which keeps "]" and spaces out: "srv_status" passes, while "srv
                // status" and "1col" are rejected.
                if (field == null || !Regex.IsMatch(field, "^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    Log("updateService", "ERROR", "Invalid field name : " + field, DateTime.Now);
                    return "error";
                }

                dbConnection = new SqlConnection(conString);

                dbCommand = new SqlCommand();

                dbCommand.Connection = dbConnection;
                if (dbConnection != null)
                {

                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }

                if (isTrace)
                {
                    Log("updateService", "DBConnection", "Opened", DateTime.Now);
                    dbConnection.Open();
                }
                else
                {
                    dbConnection.Open();
                }

                // The default "" selects the single-statement form, so two-argument calls touch
                // only this instance's row.
                if (downSrvName.Equals(""))
                {
                    string query = "update REC_SrvDetails set [" + field + "] =@value where srv_name=@srvName";
                    dbCommand.CommandText = query;

                    dbCommand.Parameters.Clear();
                    // value is always bound as a string, so both the heartbeat timestamp and "ON"
                    // reach the table as text.
                    dbCommand.Parameters.AddWithValue("@value", value);
                    dbCommand.Parameters.AddWithValue("@srvName", srvName);
                }
                else
                {
                    // The two UPDATE statements run as one batch without an explicit transaction.
                    // If the second throws, the first has already been applied and the method
                    // still returns "error".
                    string query = @"update REC_SrvDetails set [" + field + @"] =@value where srv_name=@srvName
                              update REC_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    dbCommand.CommandText = query;
                    dbCommand.Parameters.Clear();
                    dbCommand.Parameters.AddWithValue("@value", value);
                    dbCommand.Parameters.AddWithValue("@OFF", "OFF");
                    dbCommand.Parameters.AddWithValue("@srvName", srvName);
                    dbCommand.Parameters.AddWithValue("@downSrvName", downSrvName);
                }
                // For the batch, the count covers both statements together, so "True" means only
                // that at least one of them changed a row.
                int updatedRows = dbCommand.ExecuteNonQuery();
                dbConnection.Close();
                // bool.ToString gives "True" or "False" with a capital letter; callers lower-case
                // the string before comparing.
                string result = (updatedRows >= 1).ToString();
                if (isTrace) { Log("updateService", "DBConnection", "Closed", DateTime.Now); }
                Log("updateService", "END", "Update Status : " + result, DateTime.Now);
                return result;



            }
            catch (Exception ex)
            {
                Log("updateService", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return "error";
            }
            finally
            {

                if (dbConnection != null)
                {
                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }
            }

        }

        /// <summary>
        /// Loads every row of REC_SrvDetails into WindowsServiceDescription objects in reader
        /// order. Returns an empty list for an empty table and null on any exception, so one bad
        /// row, such as a date not in yyyyMMddHHmmssfff form, drops the whole list.
        /// checkSrvMaintenanceAndProcess treats both null and empty as a reason not to run.
        /// </summary>
        private List<ReconciliationService.Model.WindowsServiceDescription> getReconciliationServicesDetails()
        {
            List<ReconciliationService.Model.WindowsServiceDescription> result = null;
            ReconciliationService.Model.WindowsServiceDescription service = null;
            SqlCommand dbCommand = null;
            SqlConnection dbConnection = null;
            SqlDataReader dbReader = null;
            try
            {

                Log("getReconciliationServicesDetails", "START", "No Parameters are available", DateTime.Now);

                dbConnection = new SqlConnection(conString);

                dbCommand = new SqlCommand();
                result = new List<ReconciliationService.Model.WindowsServiceDescription>();

                string query = "select * from REC_SrvDetails ";
                dbCommand.Connection = dbConnection;
                if (dbConnection != null)
                {

                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }

                if (isTrace)
                {
                    Log("getReconciliationServicesDetails", "DBConnection", "Opened", DateTime.Now);
                    dbConnection.Open();
                }
                else
                {
                    dbConnection.Open();
                }

                dbCommand.CommandText = query;
                dbReader = dbCommand.ExecuteReader();

                if (dbReader.HasRows)
                {
                    while (dbReader.Read())
                    {
                        // A new object is created for each row because the list stores references;
                        // reusing one instance would make every entry equal the last row.
                        service = new ReconciliationService.Model.WindowsServiceDescription();
                        service.id = dbReader["id"] == DBNull.Value ? 0 : int.Parse(dbReader["id"].ToString());
                        service.srv_dateCreated = dbReader["srv_dateCreated"] == DBNull.Value ? DateTime.MinValue : dbReader["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dbReader["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        // srv_dateProcessed is the heartbeat written by updateService. DBNull or
                        // "" becomes DateTime.MinValue, which the staleness test always treats as
                        // overdue.
                        service.srv_dateProcessed = dbReader["srv_dateProcessed"] == DBNull.Value ? DateTime.MinValue : dbReader["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dbReader["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null);
                        service.srv_name = dbReader["srv_name"] == DBNull.Value ? "" : dbReader["srv_name"].ToString();
                        service.srv_status = dbReader["srv_status"] == DBNull.Value ? "" : dbReader["srv_status"].ToString();
                        service.srv_TreatedBy = dbReader["srv_TreatedBy"] == DBNull.Value ? 0 : int.Parse(dbReader["srv_TreatedBy"].ToString());
                        // A null priority becomes 0, which checkSrvMaintenanceAndProcess refuses
                        // to switch on.
                        service.priority = dbReader["priority"] == DBNull.Value ? 0 : int.Parse(dbReader["priority"].ToString());
                        service.isProduction = dbReader["isProduction"] == DBNull.Value ? false : bool.Parse(dbReader["isProduction"].ToString());
                        result.Add(service);
                    }
                }


                dbConnection.Close();
                if (isTrace) { Log("getReconciliationServicesDetails", "DBConnection", "Closed", DateTime.Now); }
                // The whole list, including every row's status and heartbeat, is written to the
                // log at END.
                Log("getReconciliationServicesDetails", "END", "Returned services : " + serializeToJSON(result), DateTime.Now);
                return result;



            }
            catch (Exception ex)
            {
                // Returning null here, rather than a partial list, means
                // checkSrvMaintenanceAndProcess sees no services and skips both the takeover and
                // the alerts for this cycle.
                Log("getReconciliationServicesDetails", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
            finally
            {

                if (dbConnection != null)
                {
                    if (dbConnection.State == System.Data.ConnectionState.Open)
                    {
                        dbConnection.Close();
                    }
                }
            }
        }

    }
}
