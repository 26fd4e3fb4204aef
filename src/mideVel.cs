/*
 * Runs a Windows service driven by a timer. On each tick it loads the service configuration, and
 * if the maintenance check allows, it loads the utility values for this environment and walks
 * every active PSD2 account. For each account it finds the stored API request with the same
 * BankID, checks token and consent expiry, and calls the bank's accounts and statement calls
 * through Global. It then sets the account to Active, Expired or INACTIVE depending on the
 * replies. All shared state lives in the Global singleton, which is given the configuration, then
 * the production flag, then the utilities, before any account is processed. Each tick ends by
 * re-arming the timer unless OnStop has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using mideVel.Model;

namespace mideVel
{
    public partial class mideVel : ServiceBase
    {
        /// <summary>
        /// Each tick turns this timer off on entry and back on at the end. The next interval is
        /// therefore counted from the end of a run, not from its start.
        /// </summary>
        private System.Timers.Timer Timer;

        /// <summary>
        /// Counts the ticks since the service object was built. In this file it only appears in log
        /// lines.
        /// </summary>
        public int TimerTick;

        /// <summary>
        /// Set by OnStart and OnStop. Read in the finally block to decide whether the timer comes
        /// back on.
        /// </summary>
        private bool isStopped;

        public mideVel()
        {
            // The designer setup has to run first so that ServiceName is set before the service is
            // handed to ServiceBase.Run.
            InitializeComponent();
            // The first interval is defaultTimerDelay. A System.Timers.Timer starts disabled, so
            // nothing fires until OnStart enables it.
            Timer = new System.Timers.Timer(Global.getInstance().defaultTimerDelay);
            Timer.Elapsed += WorkProcess;
        }

        /* 
         * Define service tasks here.
         */
        public void WorkProcess(object sender, ElapsedEventArgs e)
        {
            // Any exception in the tick ends the whole tick and skips the remaining accounts. That
            // includes a null lookup, a failed Boolean.Parse and a failed ParseExact on a stored
            // date. The catch logs it, mails AlertMails and falls back to defaultTimerDelay.
            try
            {
                // Becomes true only when the production flag or the utilities cannot be read. It
                // then triggers the error log, the alert mail and the default interval after the
                // maintenance branch.
                Boolean error = false;
                // Holds the text used for both the error log and the mail body when error is set.
                string errorText = "";

                //Stop the timer
                Timer.Enabled = false;
                // Incremented before any check, so skipped and failed ticks are counted too.
                TimerTick++;
                Global.getInstance().Log("PROCESS", "IN", "CURRENT  TICK = " + TimerTick, DateTime.Now);

                // A null result, or a zero srv_MsTimeDelay, skips all work for this tick and
                // re-arms the timer with defaultTimerDelay.
                PSD2srv_Config psd2srv_config = Global.getInstance().getPSD2srvConfig();

                // Zero is treated as "no usable configuration" because it would become the timer
                // interval.
                if (psd2srv_config != null && psd2srv_config.srv_MsTimeDelay != 0)
                {
                    // Copies the seven configuration fields into a dictionary keyed by name for
                    // Global.
                    Dictionary<String, Object> dic = new Dictionary<string, object>
                {
                    {"srv_MsTimeDelay", psd2srv_config.srv_MsTimeDelay},
                    {"srv_autoSwitch", psd2srv_config.srv_autoSwitch},
                    {"scheduledTime", psd2srv_config.scheduledTime},
                    {"srv_minutesToNotifyMaintenance", psd2srv_config.srv_minutesToNotifyMaintenance},
                    {"ContactPhoneNumber", psd2srv_config.ContactPhoneNumber},
                    { "MaxTranCount", psd2srv_config.MaxTranCount},
                    { "TimeTranInterval", psd2srv_config.TimeTranInterval},
                };
                    // The next interval is read from Global's srv_MsTimeDelay right after this
                    // call, not from psd2srv_config, so this call has to come first.
                    Global.getInstance().setPSD2srvConfigUtilities(dic);
                    //UpdateTimer

                    Timer.Interval = Global.getInstance().srv_MsTimeDelay;

                    // A false result skips all account work. The tick still logs and re-arms the
                    // timer with the interval just set from the configuration.
                    bool isSRVMaintenance = Global.getInstance().checkSrvMaintenanceAndProcess();

                    if (isSRVMaintenance)
                    {
                        // Returns text rather than a bool. Null, empty or the literal "error"
                        // sends the tick to the error branch below.
                        string isServiceOnProduction = Global.getInstance().isServiceOnProduction();
                        // Any other text goes to Boolean.Parse, which accepts "true" or "false" in
                        // any case. Anything else throws a FormatException, which lands in the
                        // catch.
                        if (!String.IsNullOrEmpty(isServiceOnProduction) && !isServiceOnProduction.Equals("error"))
                        {
                            // Wrapped in a dictionary because setServiceUtilities takes name-value
                            // pairs.
                            Dictionary<String, Object> dic1 = new Dictionary<string, object>
                        {
                            {"isProduction", Boolean.Parse(isServiceOnProduction)},
                        };
                            // Stores the parsed production flag in Global before the utilities are
                            // fetched.
                            Global.getInstance().setServiceUtilities(dic1);
                            List<Utility> appUtilities = Global.getInstance().getAppUtilities();

                            // A null or empty list sets the error "Couldn't get utilities from DB"
                            // and skips every account.
                            if (appUtilities != null && appUtilities.Count != 0)
                            {
                                // Each key is looked up among this instance's utilities (getAppUtilities
                                // already picks the rows by its isProduction flag);
                                // if one is missing, Find returns null and reading utilityValue
                                // throws, sending the whole tick to the catch handler and alert
                                // mail.
                                Dictionary<string, string> dic2 = new Dictionary<string, string>
                            {
                                {"PSD2_ASTRO_GetAccountDetails", appUtilities.Find(u => u.utilityKey.Equals("PSD2_ASTRO_GetAccountDetails")).utilityValue},
                                {"PSD2_ASTRO_client_id", appUtilities.Find(u => u.utilityKey.Equals("PSD2_ASTRO_client_id")).utilityValue},
                                {"PSD2_BOC_client_id", appUtilities.Find(u => u.utilityKey.Equals("PSD2_BOC_client_id")).utilityValue},
                                {"PSD2_ASTRO_GetAccessTokenFromRefreshToken", appUtilities.Find(u => u.utilityKey.Equals("PSD2_ASTRO_GetAccessTokenFromRefreshToken")).utilityValue},
                                {"PSD2_ASTRO_grant_type", appUtilities.Find(u => u.utilityKey.Equals("PSD2_ASTRO_grant_type")).utilityValue},
                                {"PSD2_ASTRO_scope", appUtilities.Find(u => u.utilityKey.Equals("PSD2_ASTRO_scope")).utilityValue},
                                {"PSD2_ASTRO_GetAccountsTransactions", appUtilities.Find(u => u.utilityKey.Equals("PSD2_ASTRO_GetAccountsTransactions")).utilityValue},
                                {"PSD2_BOC_grant_type", appUtilities.Find(u => u.utilityKey.Equals("PSD2_BOC_grant_type")).utilityValue},
                                {"PSD2_BOC_scope", appUtilities.Find(u => u.utilityKey.Equals("PSD2_BOC_scope")).utilityValue},
                                {"PSD2_BOC_ClientCredential", appUtilities.Find(u => u.utilityKey.Equals("PSD2_BOC_ClientCredential")).utilityValue},
                                {"PSD2_BOC_GetAvlBalance", appUtilities.Find(u => u.utilityKey.Equals("PSD2_BOC_GetAvlBalance")).utilityValue},
                                {"PSD2_BOC_GetAccStatement", appUtilities.Find(u => u.utilityKey.Equals("PSD2_BOC_GetAccStatement")).utilityValue},
                                {"PSD2_Hellenic_GetAccounts", appUtilities.Find(u => u.utilityKey.Equals("PSD2_Hellenic_GetAccounts")).utilityValue},
                                {"PSD2_Hellenic_GetAccStatement", appUtilities.Find(u => u.utilityKey.Equals("PSD2_Hellenic_GetAccStatement")).utilityValue},
                                {"PSD2_ASTRO_BankApiURL", appUtilities.Find(u => u.utilityKey.Equals("PSD2_ASTRO_BankApiURL")).utilityValue},
                                {"PSD2_BOC_BankApiURL",  appUtilities.Find(u => u.utilityKey.Equals("PSD2_BOC_BankApiURL")).utilityValue},
                                {"PSD2_BOC_tppId",  appUtilities.Find(u => u.utilityKey.Equals("PSD2_BOC_tppId")).utilityValue},
                                {"PSD2_BOC_journeyId",  appUtilities.Find(u => u.utilityKey.Equals("PSD2_BOC_journeyId")).utilityValue},
                            };
                                // Stores 18 values. Find returns the first row whose key matches,
                                // so if the list holds a key more than once, the earliest row
                                // wins.
                                Global.getInstance().setUtilities(dic2);


                                // When tracing is on, the member variables are logged after the
                                // utilities are set, so the log shows the values the bank calls
                                // will run with.
                                if (Global.getInstance().isTrace)
                                {
                                    Global.getInstance().Log("PROCESS", "Class member variables", Global.getInstance().getMemberVariables(), DateTime.Now);
                                }


                                // A null or empty list is only a warning: error stays false, no
                                // mail is sent and the configured interval is kept.
                                List<UserPSD2Accounts> activeAccounts = Global.getInstance().GetUserPSD2ActiveAccounts();
                                if (activeAccounts != null && activeAccounts.Count != 0)
                                {
                                    // Declared outside the for statement, so the Where lambdas
                                    // below read the current account through it.
                                    int i = 0;
                                    // Counts accounts skipped for an unknown bank name or a
                                    // missing subscriptionId or access token. It is reset each
                                    // tick.
                                    int genericErrors = 0;
                                    // Counts failed bank replies across all accounts in this tick
                                    // and appears only in warning logs.
                                    int apiErrors = 0;

                                    // The lambdas that read activeAccounts[i] run at once inside
                                    // FirstOrDefault, so each account is matched against its own
                                    // BankID.
                                    for (i = 0; i < activeAccounts.Count; i++)
                                    {
                                        // Fetched again for every account, so a user with several
                                        // accounts has their requests loaded once per account.
                                        List<APIRequest> listActiveAPIRequest = Global.getInstance().GetActiveAPIRequest(activeAccounts[i].UserID);
                                        // If the user has no active request, that account is set
                                        // to Expired with its own AccountID in the else branch at
                                        // the end of the loop.
                                        if (listActiveAPIRequest != null && listActiveAPIRequest.Count != 0)
                                        {
                                            // The bank is chosen by substring on the upper-cased
                                            // name and tested in order: ASTRO, then Bank of
                                            // Cyprus, then Hellenic. A null BankName throws into
                                            // the catch.
                                            if (activeAccounts[i].BankName.ToUpper().Contains("ASTRO"))
                                            {
                                                // Uses the first request whose BankID equals the
                                                // account's BankID. If there is none, the account is
                                                // expired with "0" as the account ID.
                                                APIRequest activeAPIRequest = listActiveAPIRequest.Where(c => c.BankID == activeAccounts[i].BankID).FirstOrDefault();
                                                if (activeAPIRequest != null)
                                                {
                                                    // Only the ASTRO path copies the account URL before
                                                    // the calls. The Hellenic path does it inside its
                                                    // loop, and the BOC path does not.
                                                    activeAPIRequest.BankURI = activeAccounts[i].URL;
                                                    activeAPIRequest.AccountNo = activeAccounts[i].AccountNo;
                                                    activeAPIRequest.client_id = activeAccounts[i].ClientID;
                                                    activeAPIRequest.client_secret = activeAccounts[i].ClientSecret;
                                                    // The copied AccountID is what the status updates
                                                    // below send, so it has to be set before the calls.
                                                    activeAPIRequest.AccountID = activeAccounts[i].AccountID;

                                                    // Replaced on both branches below. It is null when
                                                    // the stored access token is still valid, and
                                                    // otherwise holds the result of the refresh call.
                                                    APIRequest activeAPITokenListRefresh = new APIRequest();
                                                    // Checks whether the refresh token is still valid. A
                                                    // value that is not exactly 17 digits in
                                                    // yyyyMMddHHmmssfff form throws and ends the tick.
                                                    if (DateTime.ParseExact(activeAPIRequest.refresh_token_expires_in, "yyyyMMddHHmmssfff", null) > DateTime.Now)
                                                    {
                                                        // An access token whose expiry equals the current
                                                        // time counts as expired, because the test is
                                                        // less-or-equal.
                                                        if (DateTime.ParseExact(activeAPIRequest.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                                                        {
                                                            // Only the refresh token is used here. ASTRO has no
                                                            // client-credential path.
                                                            activeAPITokenListRefresh = Global.getInstance().GetAccessTokenFromRefreshToken(activeAPIRequest);
                                                            // Logged only when a new token was requested.
                                                            Global.getInstance().Log("getAccounts", "GetAccessTokenFromRefreshToken", "New access Token For UserID : " + activeAPIRequest.UserID, DateTime.Now);
                                                        }
                                                        else
                                                        {
                                                            // Passing null tells both ASTRO calls to go ahead
                                                            // with the stored token.
                                                            activeAPITokenListRefresh = null;
                                                        }

                                                        //Get Active Accounts
                                                        string strGetAccounts = Global.getInstance().getASTROAccounts(activeAPIRequest, activeAPITokenListRefresh);
                                                        // The match is case-sensitive and on a substring, so
                                                        // any reply containing "success" counts as success.
                                                        if (strGetAccounts.Contains("success"))
                                                        {
                                                            // The comparison is upper-cased, so a stored
                                                            // "Active" in any case does not trigger a second
                                                            // update. A null Status throws into the catch.
                                                            if (activeAccounts[i].Status.ToUpper() != "ACTIVE")
                                                            {
                                                                // Promotes an account back to Active once the bank
                                                                // answers successfully.
                                                                Global.getInstance().UpdateAccountsStatusToDB(activeAPIRequest.UserID, activeAPIRequest.BankID, activeAPIRequest.AccountID, "Active");
                                                            }
                                                            // Logs the fixed word Success, not the bank reply.
                                                            Global.getInstance().Log("PROCESS", "Get AstroAccounts return Status ", "Success", DateTime.Now);
                                                        }
                                                        else
                                                        {
                                                            // A failed accounts call does not stop the statement
                                                            // call below, which still runs with the same token.
                                                            apiErrors++;
                                                            // The logged count is the running total for this
                                                            // tick, not for this account.
                                                            Global.getInstance().Log("PROCESS", "WARNING ", "APIErrors : " + apiErrors, DateTime.Now);
                                                        }

                                                        //Get Account Transactions
                                                        string strTransactionStatus = Global.getInstance().getASTROAccountsHistory(activeAPIRequest, activeAPITokenListRefresh);
                                                        // The account becomes INACTIVE only when both
                                                        // replies contain the revoked-consent message,
                                                        // compared case-insensitively. If only one of them
                                                        // does, it counts as an API error.
                                                        if (strTransactionStatus.Contains("success"))
                                                        {
                                                            // A successful statement call does not change the
                                                            // account status, unlike the accounts call.
                                                            Global.getInstance().Log("PROCESS", "Get ASTROAccountsHistory return Status ", "Success", DateTime.Now);
                                                        }
                                                        else if (strTransactionStatus.ToUpper().Contains("Consent for this account was revoked. Click to renew it.".ToUpper()) && strGetAccounts.ToUpper().Contains("Consent for this account was revoked. Click to renew it.".ToUpper()))
                                                        {
                                                            //UpdateUserAccounts to INACTIVE
                                                            Global.getInstance().UpdateAccountsStatusToDB(activeAPIRequest.UserID, activeAPIRequest.BankID, activeAPIRequest.AccountID, "INACTIVE");
                                                        }
                                                        else
                                                        {
                                                            // Also reached when only one of the two replies
                                                            // reports revoked consent.
                                                            apiErrors++;
                                                            // Shares the tick-wide counter with the accounts
                                                            // call above.
                                                            Global.getInstance().Log("PROCESS", "WARNING ", "APIErrors : " + apiErrors, DateTime.Now);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        //updateAPITokenError
                                                        Global.getInstance().updateAPIRequestStatus(activeAPIRequest.ID, activeAPIRequest.UserID);

                                                        //UpdateUserAccounts to Expired
                                                        string updateUserAccounts = Global.getInstance().UpdateAccountsStatusToDB(activeAccounts[i].UserID, activeAccounts[i].BankID, "0", "Expired");
                                                        // The refresh token has expired. The request status
                                                        // was updated first, then every account of this user
                                                        // and bank was expired using "0" in place of an
                                                        // account ID.
                                                        Global.getInstance().Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + updateUserAccounts + ", AccountID : " + activeAPIRequest.AccountID, DateTime.Now);
                                                    }
                                                }
                                                else
                                                {
                                                    //UpdateUserAccounts to Expired
                                                    string updateUserAccounts = Global.getInstance().UpdateAccountsStatusToDB(activeAccounts[i].UserID, activeAccounts[i].BankID, "0", "Expired");
                                                    // No request matched the account's BankID, so the
                                                    // account was expired the same way, with "0" as the
                                                    // account ID.
                                                    Global.getInstance().Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + updateUserAccounts + ", AccountID : " + activeAccounts[i].AccountID, DateTime.Now);
                                                }

                                            }
                                            else if (activeAccounts[i].BankName.ToUpper().Contains("BANK OF CYPRUS OPEN BANKING"))
                                            {
                                                // Bank of Cyprus follows the same lookup rule as
                                                // ASTRO: the first request with a matching BankID.
                                                APIRequest activeAPIRequest = listActiveAPIRequest.Where(c => c.BankID == activeAccounts[i].BankID).FirstOrDefault();
                                                // A missing request leads to the same expiry with
                                                // account ID "0" as in the ASTRO path.
                                                if (activeAPIRequest != null)
                                                {
                                                    // Unlike ASTRO, BankURI is not copied from the
                                                    // account here.
                                                    activeAPIRequest.AccountNo = activeAccounts[i].AccountNo;
                                                    activeAPIRequest.client_id = activeAccounts[i].ClientID;
                                                    activeAPIRequest.client_secret = activeAccounts[i].ClientSecret;
                                                    // The status updates in this branch send this
                                                    // AccountID, so it has to be copied first.
                                                    activeAPIRequest.AccountID = activeAccounts[i].AccountID;

                                                    // Re-assigned on the first pass of the accounts
                                                    // loop. It stays null if the stored access token is
                                                    // still valid.
                                                    APIRequest activeAPITokenListRefresh = new APIRequest();
                                                    // An endDate of day D parses to 00:00 on D, so the
                                                    // consent counts as expired from the start of D, not
                                                    // its end. An empty endDate counts as expired.
                                                    if (!string.IsNullOrEmpty(activeAPIRequest.endDate) && DateTime.ParseExact(activeAPIRequest.endDate, "dd/MM/yyyy", null) > DateTime.Now)
                                                    {
                                                        // An empty subscriptionId expires this account with
                                                        // its own AccountID and counts as a generic error.
                                                        if (!string.IsNullOrEmpty(activeAPIRequest.subscriptionId))
                                                        {
                                                            // Kept outside the loop because the statement loop
                                                            // checks it for the revoked-consent message.
                                                            string strGetUserAccount = null;
                                                            // Starts true so the loop body runs at least once.
                                                            bool reAttempt = true;
                                                            // Shared by both loops, so only one token renewal on
                                                            // an expired-token reply happens per account and
                                                            // tick.
                                                            bool tokenRenewed = false;
                                                            // The loop repeats only on the exact reply
                                                            // "AccessToken expired.", and once: the next attempt
                                                            // gets a new token, and a refusal of that one counts
                                                            // as an API error.
                                                            while (reAttempt)
                                                            {
                                                                // Cleared on each pass, so only the expired-token
                                                                // branch can cause another pass.
                                                                reAttempt = false;

                                                                // expires_in is not checked for empty here, unlike
                                                                // endDate. Null throws ArgumentNullException and a
                                                                // malformed value throws FormatException, both into
                                                                // the catch.
                                                                if (DateTime.ParseExact(activeAPIRequest.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                                                                {
                                                                    // BOC gets a new token through the client-credential
                                                                    // call, not a refresh token.
                                                                    activeAPITokenListRefresh = Global.getInstance().getClientCredential(activeAPIRequest);
                                                                    // Logged only when a new token was requested.
                                                                    Global.getInstance().Log("PROCESS", "getClientCredential", "New access Token For UserID : " + activeAPIRequest.UserID, DateTime.Now);
                                                                }
                                                                else
                                                                {
                                                                    // Null means the calls use the stored token.
                                                                    activeAPITokenListRefresh = null;
                                                                }

                                                                //Get Active Accounts
                                                                strGetUserAccount = Global.getInstance().getBOCAccounts(activeAPIRequest, activeAPITokenListRefresh);
                                                                // Case-sensitive substring check, as in the ASTRO
                                                                // path.
                                                                if (strGetUserAccount.Contains("success"))
                                                                {
                                                                    // Same promotion to Active as in the ASTRO path. A
                                                                    // null Status throws.
                                                                    if (activeAccounts[i].Status.ToUpper() != "ACTIVE")
                                                                    {
                                                                        // Sends the AccountID copied from the account.
                                                                        Global.getInstance().UpdateAccountsStatusToDB(activeAPIRequest.UserID, activeAPIRequest.BankID, activeAPIRequest.AccountID, "Active");
                                                                    }
                                                                    // Unlike ASTRO, the full bank reply is logged here.
                                                                    Global.getInstance().Log("PROCESS", "Get BOC Accounts return Status ", strGetUserAccount, DateTime.Now);
                                                                }
                                                                else if (strGetUserAccount == "AccessToken expired." && !tokenRenewed)
                                                                {
                                                                    // Only an exact reply of "AccessToken expired." gets
                                                                    // here. Any other wording counts as an API error.
                                                                    reAttempt = true;
                                                                    // Set before the retry so a second expired-token
                                                                    // reply in either loop counts as an error.
                                                                    tokenRenewed = true;
                                                                    // The bank refused the stored token, so it is taken as
                                                                    // expired and the next attempt gets a new one.
                                                                    activeAPIRequest.expires_in = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                                                    // If the current time is T when expires_in is
                                                                    // written, the next pass reads DateTime.Now ≥ T. The
                                                                    // less-or-equal test is then true and
                                                                    // getClientCredential is called.
                                                                    continue;
                                                                }
                                                                else
                                                                {
                                                                    // Reached for any failed reply, and for a second
                                                                    // expired-token reply after a renewal.
                                                                    apiErrors++;
                                                                    // The running total for the tick.
                                                                    Global.getInstance().Log("PROCESS", "WARNING ", "APIErrors : " + apiErrors, DateTime.Now);
                                                                }
                                                            }

                                                            // The statement call gets its own retry loop on the
                                                            // same exact expired-token reply, with a new token,
                                                            // unless the accounts call already renewed it.
                                                            reAttempt = true;
                                                            // Uses whatever token the accounts loop left, either
                                                            // null or the one it fetched.
                                                            while (reAttempt)
                                                            {
                                                                // Cleared each pass, so only the expired-token
                                                                // branch repeats.
                                                                reAttempt = false;

                                                                //Get Account Transactions
                                                                string strGetAccountTransactions = Global.getInstance().getBOCAccountStatement(activeAPIRequest, activeAPITokenListRefresh);
                                                                // Success does not change the account status.
                                                                if (strGetAccountTransactions.Contains("success"))
                                                                {
                                                                    // Logs the fixed word Success.
                                                                    Global.getInstance().Log("PROCESS", "Get BOCAccountStatement return Status ", "Success", DateTime.Now);
                                                                }
                                                                else if (strGetAccountTransactions.ToUpper().Contains("Consent for this account was revoked. Click to renew it.".ToUpper()) && strGetUserAccount.ToUpper().Contains("Consent for this account was revoked. Click to renew it.".ToUpper()))
                                                                {
                                                                    //UpdateUserAccounts to INACTIVE
                                                                    Global.getInstance().UpdateAccountsStatusToDB(activeAPIRequest.UserID, activeAPIRequest.BankID, activeAPIRequest.AccountID, "INACTIVE");
                                                                    // Leaves the loop at once after the account is set
                                                                    // to INACTIVE.
                                                                    break;
                                                                }
                                                                else if (strGetAccountTransactions == "AccessToken expired." && !tokenRenewed)
                                                                {
                                                                    // This loop has no expiry check at its top, so the
                                                                    // new token is fetched here, directly, before the
                                                                    // retry.
                                                                    reAttempt = true;
                                                                    tokenRenewed = true;
                                                                    // expires_in is updated too, so the stored value
                                                                    // agrees with the token just fetched.
                                                                    activeAPIRequest.expires_in = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                                                    // The retried statement call receives this token.
                                                                    activeAPITokenListRefresh = Global.getInstance().getClientCredential(activeAPIRequest);
                                                                    // The loop runs again because reAttempt was set
                                                                    // true.
                                                                    continue;
                                                                }
                                                                else
                                                                {
                                                                    // Also reached when only one reply reports revoked
                                                                    // consent, and on a second expired-token reply.
                                                                    apiErrors++;
                                                                    // Logs the running total for the tick.
                                                                    Global.getInstance().Log("PROCESS", "WARNING ", "APIErrors : " + apiErrors, DateTime.Now);
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            //UpdateUserAccounts to Expired
                                                            string updateUserAccounts = Global.getInstance().UpdateAccountsStatusToDB(activeAPIRequest.UserID, activeAPIRequest.BankID, activeAPIRequest.AccountID, "Expired");
                                                            // The message names the ASTRO update, but it is
                                                            // reached from the BOC path when subscriptionId is
                                                            // empty.
                                                            Global.getInstance().Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + updateUserAccounts + ", AccountID : " + activeAPIRequest.AccountID, DateTime.Now);

                                                            // error stays false, so this case sends no alert
                                                            // mail.
                                                            error = false;
                                                            // The warning goes to the log only.
                                                            Global.getInstance().Log("PROCESS", "WARNING", "subscriptionId is null", System.DateTime.Now);
                                                            // The generic count is only kept in memory for this
                                                            // tick.
                                                            genericErrors++;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        //updateAPITokenError
                                                        Global.getInstance().updateAPIRequestStatus(activeAPIRequest.ID, activeAPIRequest.UserID);

                                                        //UpdateUserAccounts to Expired
                                                        string updateUserAccounts = Global.getInstance().UpdateAccountsStatusToDB(activeAccounts[i].UserID, activeAccounts[i].BankID, activeAccounts[i].AccountID, "Expired");
                                                        // endDate has passed or is empty. Unlike ASTRO, only
                                                        // this account's own AccountID is expired, after the
                                                        // request status is updated.
                                                        Global.getInstance().Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + updateUserAccounts + ", AccountID : " + activeAPIRequest.AccountID, DateTime.Now);
                                                    }
                                                }
                                                else
                                                {
                                                    //UpdateUserAccounts to Expired
                                                    string updateUserAccounts = Global.getInstance().UpdateAccountsStatusToDB(activeAccounts[i].UserID, activeAccounts[i].BankID, "0", "Expired");
                                                    // No request matched the BankID, so the account was
                                                    // expired with account ID "0".
                                                    Global.getInstance().Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + updateUserAccounts + ", AccountID : " + activeAccounts[i].AccountID, DateTime.Now);
                                                }
                                            }
                                            else if (activeAccounts[i].BankName.ToUpper().Contains("HELLENIC OPEN BANKING"))
                                            {
                                                // Hellenic uses the same lookup by BankID as the
                                                // other banks.
                                                APIRequest activeAPIRequest = listActiveAPIRequest.Where(c => c.BankID == activeAccounts[i].BankID).FirstOrDefault();
                                                // A missing request leads to expiry with account ID
                                                // "0", as for the other banks.
                                                if (activeAPIRequest != null)
                                                {
                                                    // These copied values are what the Hellenic calls
                                                    // and the status updates below use.
                                                    activeAPIRequest.AccountNo = activeAccounts[i].AccountNo;
                                                    activeAPIRequest.client_id = activeAccounts[i].ClientID;
                                                    activeAPIRequest.client_secret = activeAccounts[i].ClientSecret;
                                                    // The status updates send this AccountID.
                                                    activeAPIRequest.AccountID = activeAccounts[i].AccountID;

                                                    // Hellenic only checks the access-token expiry.
                                                    // There is no refresh or client-credential call, so
                                                    // once the token has expired, the request and
                                                    // account are expired.
                                                    if (!string.IsNullOrEmpty(activeAPIRequest.expires_in) && DateTime.ParseExact(activeAPIRequest.expires_in, "yyyyMMddHHmmssfff", null) > DateTime.Now)
                                                    {
                                                        // An empty access token expires the account and
                                                        // counts as a generic error.
                                                        if (!string.IsNullOrEmpty(activeAPIRequest.Access_Token))
                                                        {
                                                            // Kept outside the loop because the statement loop
                                                            // checks it for the revoked-consent message.
                                                            string strGetUserAccount = null;
                                                            // Starts true so the loop body runs at least once.
                                                            bool reAttempt = true;
                                                            // Nothing in this loop sets reAttempt back to true,
                                                            // so it makes one pass.
                                                            while (reAttempt)
                                                            {
                                                                // Cleared on entry to the pass.
                                                                reAttempt = false;

                                                                // Copied from the account on every pass before the
                                                                // accounts call.
                                                                activeAPIRequest.BankURI = activeAccounts[i].URL;

                                                                //Get Active Accounts
                                                                strGetUserAccount = Global.getInstance().getHellenicAccounts(activeAPIRequest);
                                                                // Case-sensitive substring check, as in the other
                                                                // banks.
                                                                if (strGetUserAccount.Contains("success"))
                                                                {
                                                                    // Promotes the account to Active on success. A null
                                                                    // Status throws.
                                                                    if (activeAccounts[i].Status.ToUpper() != "ACTIVE")
                                                                    {
                                                                        // Sends the copied AccountID.
                                                                        Global.getInstance().UpdateAccountsStatusToDB(activeAPIRequest.UserID, activeAPIRequest.BankID, activeAPIRequest.AccountID, "Active");
                                                                    }
                                                                    // The full bank reply is logged.
                                                                    Global.getInstance().Log("PROCESS", "Get Hellenic Accounts return Status ", strGetUserAccount, DateTime.Now);
                                                                }
                                                                else
                                                                {
                                                                    // A failed accounts call still lets the statement
                                                                    // call run.
                                                                    apiErrors++;
                                                                    // Logs the running total for the tick.
                                                                    Global.getInstance().Log("PROCESS", "WARNING ", "APIErrors : " + apiErrors, DateTime.Now);
                                                                }
                                                            }

                                                            // Re-armed so the statement loop body runs.
                                                            reAttempt = true;
                                                            // Nothing here sets reAttempt back to true either,
                                                            // so this loop also makes one pass.
                                                            while (reAttempt)
                                                            {
                                                                // Cleared on entry to the pass.
                                                                reAttempt = false;

                                                                //Get Account Transactions
                                                                string strGetAccountTransactions = Global.getInstance().getHellenicAccountStatement(activeAPIRequest);
                                                                // Success leaves the status as it is.
                                                                if (strGetAccountTransactions.Contains("success"))
                                                                {
                                                                    // Logs the fixed word Success.
                                                                    Global.getInstance().Log("PROCESS", "Get HellenicAccountStatement return Status ", "Success", DateTime.Now);
                                                                }
                                                                else if (strGetAccountTransactions.ToUpper().Contains("Consent for this account was revoked. Click to renew it.".ToUpper()) && strGetUserAccount.ToUpper().Contains("Consent for this account was revoked. Click to renew it.".ToUpper()))
                                                                {
                                                                    // Here revoked consent on both replies expires the
                                                                    // request, unlike the INACTIVE status used for ASTRO
                                                                    // and BOC.
                                                                    Global.getInstance().updateAPIRequestStatus(activeAPIRequest.ID, activeAPIRequest.UserID);
                                                                    // The account is set to Expired, not INACTIVE.
                                                                    Global.getInstance().UpdateAccountsStatusToDB(activeAPIRequest.UserID, activeAPIRequest.BankID, activeAPIRequest.AccountID, "Expired");
                                                                    // Leaves the loop after the expiry.
                                                                    break;
                                                                }
                                                                else
                                                                {
                                                                    // Any other failed statement reply also expires the
                                                                    // request and the account. In the ASTRO and BOC
                                                                    // paths such a failure is only counted.
                                                                    apiErrors++;
                                                                    // The request status is updated before the account.
                                                                    Global.getInstance().updateAPIRequestStatus(activeAPIRequest.ID, activeAPIRequest.UserID);
                                                                    // The account is set to Expired.
                                                                    Global.getInstance().UpdateAccountsStatusToDB(activeAPIRequest.UserID, activeAPIRequest.BankID, activeAPIRequest.AccountID, "Expired");
                                                                    // Logs the running total for the tick.
                                                                    Global.getInstance().Log("PROCESS", "WARNING ", "APIErrors : " + apiErrors, DateTime.Now);
                                                                }
                                                            }

                                                        }
                                                        else
                                                        {
                                                            //UpdateUserAccounts to Expired
                                                            string updateUserAccounts = Global.getInstance().UpdateAccountsStatusToDB(activeAPIRequest.UserID, activeAPIRequest.BankID, activeAPIRequest.AccountID, "Expired");
                                                            // Reached when the access token is empty. The
                                                            // account is expired with its own AccountID.
                                                            Global.getInstance().Log("UpdateAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + updateUserAccounts + ", AccountID : " + activeAPIRequest.AccountID, DateTime.Now);

                                                            // error stays false, so no alert mail is sent.
                                                            error = false;
                                                            // The log text is the same as the one in the BOC
                                                            // branch.
                                                            Global.getInstance().Log("PROCESS", "WARNING", "subscriptionId is null", System.DateTime.Now);
                                                            // Counts toward the generic total for the tick.
                                                            genericErrors++;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        //updateAPITokenError
                                                        Global.getInstance().updateAPIRequestStatus(activeAPIRequest.ID, activeAPIRequest.UserID);

                                                        //UpdateUserAccounts to Expired
                                                        string updateUserAccounts = Global.getInstance().UpdateAccountsStatusToDB(activeAccounts[i].UserID, activeAccounts[i].BankID, activeAccounts[i].AccountID, "Expired");
                                                        // The access token has expired or expires_in is
                                                        // empty. The request status is updated, then this
                                                        // account is expired with its own AccountID.
                                                        Global.getInstance().Log("UpdateAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + updateUserAccounts + ", AccountID : " + activeAPIRequest.AccountID, DateTime.Now);
                                                    }
                                                }
                                                else
                                                {
                                                    //UpdateUserAccounts to Expired
                                                    string updateUserAccounts = Global.getInstance().UpdateAccountsStatusToDB(activeAccounts[i].UserID, activeAccounts[i].BankID, "0", "Expired");
                                                    // No request matched the BankID, so the account was
                                                    // expired with account ID "0".
                                                    Global.getInstance().Log("UpdateAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + updateUserAccounts + ", AccountID : " + activeAccounts[i].AccountID, DateTime.Now);
                                                }
                                            }
                                            else
                                            {
                                                // An unrecognised bank name changes no status and
                                                // sends no mail.
                                                error = false;
                                                // Only a warning is logged.
                                                Global.getInstance().Log("PROCESS", "WARNING", "Invalid BankName ", DateTime.Now);
                                                // Counts toward the generic total for the tick.
                                                genericErrors++;
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the user has no active API request at
                                            // all.
                                            Global.getInstance().Log("PROCESS", "WARNING", "ActiveAPITokenList is null", DateTime.Now);
                                            //UpdateUserAccounts to Expired
                                            string updateUserAccounts = Global.getInstance().UpdateAccountsStatusToDB(activeAccounts[i].UserID, activeAccounts[i].BankID, activeAccounts[i].AccountID, "Expired");
                                            // This account was expired with its own AccountID
                                            // rather than "0".
                                            Global.getInstance().Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + updateUserAccounts + ", AccountID : " + activeAccounts[i].AccountID, DateTime.Now);
                                        }
                                    }
                                }
                                else
                                {
                                    // An empty account list keeps error false, so the configured
                                    // interval stays and no mail is sent.
                                    error = false;
                                    // Only a warning is logged.
                                    Global.getInstance().Log("PROCESS", "WARNING", "ActivePSD2Accounts list empty or null", DateTime.Now);
                                }
                            }
                            else
                            {
                                // The utilities could not be read, so every account is skipped.
                                error = true;
                                // This text becomes both the log entry and the mail body.
                                errorText = "Couldn't get utilities from DB";
                            }
                        }
                        else
                        {
                            // Covers null, empty and the literal "error" from the production
                            // check.
                            error = true;
                            // This text becomes both the log entry and the mail body.
                            errorText = "Couldn't check if service is on production from DB";
                        }

                        // Checked only inside the maintenance branch, so the two error cases above
                        // are the only ones that reach the mail.
                        if (error)
                        {
                            // The error is logged before the mail is sent.
                            Global.getInstance().Log("PROCESS", "ERROR", errorText, DateTime.Now);
                            // Overrides the configured interval for the next tick.
                            Timer.Interval = Global.getInstance().defaultTimerDelay;
                            // Sent to AlertMails. If the mail throws, the catch runs and mails
                            // again.
                            Global.getInstance().SendMail(Global.getInstance().AlertMails, "mideVel Warnings", errorText);
                        }
                        else
                        {
                            // error is already false here.
                            error = false;
                        }
                    }
                    // isProcesSON in the log shows the maintenance check result. The interval
                    // shown is the one the timer will use next.
                    Global.getInstance().Log("PROCESS", "OUT", "isProcesSON = " + isSRVMaintenance.ToString() + " NEXT TICK = " + (TimerTick + 1) + " IN " + Timer.Interval + " ms", DateTime.Now);
                    // Re-arms the timer. Setting Enabled true restarts the interval count.
                    Timer.Enabled = true;
                }
                else
                {
                    //UpdateTimer
                    Timer.Interval = Global.getInstance().defaultTimerDelay;
                    // Logged when the configuration is missing or its delay is zero. The interval
                    // shown is the default.
                    Global.getInstance().Log("PROCESS", "ERROR", "Couldnt get SO configuration-Didnt Run The Service  NEXT TICK = " + (TimerTick + 1) + " IN " + Timer.Interval + " ms", DateTime.Now);
                    // Re-arms the timer with the default interval.
                    Timer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Global.getInstance().Log("PROCESS", "ERROR", "Exception Message : " + ex.Message, DateTime.Now);
                // If the mail itself throws, the finally block still runs.
                Global.getInstance().SendMail(Global.getInstance().AlertMails, "mideVel Warnings", ex.Message);
                // Any error falls back to the default interval.
                Timer.Interval = Global.getInstance().defaultTimerDelay;
                // Re-arms the timer; the finally block then decides the final state.
                Timer.Enabled = true;
            }
            finally
            {
                // The finally block re-enables the timer, so the service keeps ticking even if the
                // catch block's logging or mail throws; after OnStop it leaves the timer off.
                Timer.Enabled = !isStopped;
            }
        }

        /// <summary>
        /// Arms the polling for the service.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Logs the first interval, which was already set in the constructor.
            Global.getInstance().Log("START", "START", "initialTimerDelay = " + Global.getInstance().defaultTimerDelay, DateTime.Now);
            // Cleared before the timer is enabled so that the first tick's finally block keeps the
            // timer on.
            isStopped = false;
            // The first tick fires one full defaultTimerDelay after start, not immediately.
            Timer.Enabled = true;
        }

        /// <summary>
        /// Stops the polling.
        /// </summary>
        protected override void OnStop()
        {
            // Logs the tick count reached before stopping.
            Global.getInstance().Log("STOP", "STOP", "Ticks = " + TimerTick, DateTime.Now);
            // Disabling the timer stops new ticks but does not wait for a run already in progress;
            // isStopped keeps that run from turning the timer back on.
            isStopped = true;
            // Stops further ticks from firing.
            Timer.Enabled = false;
        }
    }
}
