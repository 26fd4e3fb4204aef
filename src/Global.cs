/*
 * Reads settings, calls bank REST endpoints and records the results in SQL Server. Configuration
 * arrives in layers. The private constructor decrypts the connection strings and reads
 * appSettings, and callers then push database-held values through the set* methods before any bank
 * call reads those fields. Each bank method builds a RestAPIRequest and hands it to
 * callWebService, which fills in the response and status and logs the exchange through
 * pushAPIRequestToDB. The bank method then branches on status and body text to write balances,
 * history or account status rows. Log writes to the log database and falls back to a daily text
 * file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using mideVel.Model;

namespace mideVel
{
    /// <summary>
    /// All state lives on the one shared instance that getInstance creates. The fields below are
    /// public and are written by the constructor and the set* methods, so every bank call reads
    /// whatever those left there.
    /// </summary>
    class Global
    {
        /// <summary>
        /// The PSD2_* strings are endpoint paths, base addresses and OAuth form values.
        /// setUtilities fills each one from its dictionary, and they stay null until it runs.
        /// </summary>
        public string PSD2_ASTRO_client_id;
        public string PSD2_BOC_client_id;
        public string PSD2_ASTRO_scope;
        public string PSD2_ASTRO_GetAccountDetails;
        public string PSD2_ASTRO_GetAccessTokenFromRefreshToken;
        public string PSD2_ASTRO_grant_type;
        public string PSD2_ASTRO_GetAccountsTransactions;
        public string PSD2_BOC_grant_type;
        public string PSD2_BOC_scope;
        public string PSD2_BOC_tppId;
        public string PSD2_BOC_journeyId;
        public string PSD2_BOC_ClientCredential;
        public string PSD2_BOC_GetAvlBalance;
        public string PSD2_BOC_GetAccStatement;
        public string PSD2_Hellenic_GetAccounts;
        public string PSD2_Hellenic_GetAccStatement;
        /// <summary>
        /// callWebService puts this base address directly in front of the path held in api.URL,
        /// with no separator added between them.
        /// </summary>
        public string PSD2_ASTRO_BankApiURL;
        public string PSD2_BOC_BankApiURL;
        /// <summary>
        /// Set by setServiceUtilities and false until then. getAppUtilities filters the Utilities
        /// table by it, so it must be set before utilities are loaded.
        /// </summary>
        public bool isProduction;
        /// <summary>
        /// The srv_* values, MaxTranCount, TimeTranInterval and ContactPhoneNumber come from
        /// setPSD2srvConfigUtilities. They keep their zero or false defaults until that method is
        /// called.
        /// </summary>
        public long srv_MsTimeDelay;
        /// <summary>
        /// Staleness window in minutes for checkSrvMaintenanceAndProcess. A service whose
        /// srv_dateProcessed plus this many minutes is not later than now counts as not running.
        /// </summary>
        public double srv_minutesToNotifyMaintenance;
        /// <summary>
        /// When true, checkSrvMaintenanceAndProcess may switch a stale service OFF and this one ON.
        /// When false it only logs stale services.
        /// </summary>
        public bool srv_autoSwitch;
        public long srv_scheduledTime;
        /// <summary>
        /// Substituted for the MAXCOUNTVAR token in the BOC statement path in
        /// getBOCAccountStatement.
        /// </summary>
        public long MaxTranCount;
        /// <summary>
        /// Number of months of history requested. With 3, statement and history ranges start on the
        /// same day of the month three months before today. With 0, start and end fall on the same
        /// day.
        /// </summary>
        public int TimeTranInterval;
        public string ContactPhoneNumber;

        /// <summary>
        /// Main database holding configuration, tokens, accounts and history. LogConString points
        /// at the separate log database, which only Log and pushAPIRequestToDB write to.
        /// </summary>
        public string conString;
        public string LogConString;

        /// <summary>
        /// Created on the first getInstance call. The constructor is private, so every caller that
        /// goes through getInstance shares this object and its fields.
        /// </summary>
        static Global SelfInstance;

        /// <summary>
        /// A single JavaScriptSerializer serves both serializeToJSON and deserializeJSON.
        /// </summary>
        JavaScriptSerializer JSONserializer;

        public double defaultTimerDelay;
        /// <summary>
        /// Name of this service instance. Log stamps it on every row, and
        /// checkSrvMaintenanceAndProcess, updateService and isServiceOnProduction use it to find
        /// this service's PSD2_SrvDetails row.
        /// </summary>
        public string srvName;
        /// <summary>
        /// When true, methods add extra log rows around connection open and close and API results.
        /// It never changes what they return.
        /// </summary>
        public bool isTrace;
        public bool NotifyBoss;
        public string encryptionAppPath;
        /// <summary>
        /// Content-Type strings from appSettings. JSONContent labels the GET calls and
        /// URLEncodedContent labels the token POSTs whose body comes from convertBodyToString.
        /// </summary>
        public string JSONContent;
        public string URLEncodedContent;
        public string AlertMails;
        /// <summary>
        /// Reads everything that does not need the database. Both connection-string entries must
        /// exist in the config file: a missing entry makes ConnectionStrings[...] null, the
        /// property access throws, and getInstance fails. Missing appSettings keys are milder,
        /// because Convert turns null into false for the booleans and 0 for defaultTimerDelay.
        /// </summary>
        private Global()
        {
            AESEncDecryption aESEncDecryption = new AESEncDecryption();
            // The connection string actually used is whatever AesDecryptString returns for the
            // stored config value and the key argument, so the config file holds the stored form
            // rather than the plain one.
            conString = aESEncDecryption.AesDecryptString(ConfigurationManager.ConnectionStrings["PSD2srvConnectionString"].ConnectionString, "CONNECTION_STRING_KEY_PLACEHOLDER");
            LogConString = aESEncDecryption.AesDecryptString(ConfigurationManager.ConnectionStrings["LogsConnectionString"].ConnectionString, "CONNECTION_STRING_KEY_PLACEHOLDER");
            defaultTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultTimerDelay"]);
            srvName = Convert.ToString(ConfigurationManager.AppSettings["srvName"]);
            isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
            NotifyBoss = Convert.ToBoolean(ConfigurationManager.AppSettings["NotifyBoss"]);
            JSONserializer = new JavaScriptSerializer();
            JSONContent = Convert.ToString(ConfigurationManager.AppSettings["JSONContent"]);
            URLEncodedContent = Convert.ToString(ConfigurationManager.AppSettings["URLEncodedContent"]);
            encryptionAppPath = Convert.ToString(ConfigurationManager.AppSettings["encryptionAppPath"]);
            AlertMails = Convert.ToString(ConfigurationManager.AppSettings["AlertMails"]);
        }
        /// <summary>
        /// Sends one HTTP request described by api and writes the outcome back into the same
        /// object: response, httpStatus and httpDescription. Every exchange that gets an HTTP
        /// answer, success or error, is also stored through pushAPIRequestToDB under
        /// APITokenDetails.FunctionName, so callers set FunctionName first. The bank methods call
        /// this in retry loops and then branch on api.httpStatus and api.response.
        /// </summary>
        public void callWebService(ref RestAPIRequest api, APIRequest APITokenDetails)
        {
            string ret = "";
            try
            {
                Log("callWebService", "START", "Parameters : " + api.methodType + " " + APITokenDetails.FunctionName, DateTime.Now);
                // The address is BankURI followed directly by URL, so a path template with
                // unreplaced tokens is sent as it stands.
                var httpWebRequest = WebRequest.Create(api.BankURI + api.URL) as HttpWebRequest;
                // Timeout is in milliseconds, so 180 * 1000 allows three minutes for the response.
                // KeepAlive false closes the connection after this request instead of reusing it.
                httpWebRequest.Timeout = 180 * 1000;
                httpWebRequest.KeepAlive = false;
                httpWebRequest.Method = api.methodType;
                //Add headers
                if (api.headers != null)
                {
                    foreach (KeyValuePair<string, string> header in api.headers)
                    {
                        httpWebRequest.Headers.Add(header.Key, header.Value);
                    }
                }
                //Set Authorization Credentials
                if (api.requireAuthorization)
                {
                    // UseDefaultCredentials offers the default credentials of the account the
                    // process runs under if the server challenges. It is separate from the bearer
                    // tokens and form secrets the callers put in headers or body.
                    httpWebRequest.UseDefaultCredentials = true;
                }
                // SecurityProtocol is process-wide, so this fixes TLS 1.2 for every later
                // connection in the service, not just this request. SendMail sets the same value.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Only non-GET methods get a body. The method name is trimmed and lowercased
                // first, so "GET" and " get " both skip it, and for a GET the body text only ends
                // up in the logged row.
                if (!api.methodType.Trim().ToLower().Equals("get"))
                {
                    // ContentLength must be the UTF-8 byte count, not the character count. Ten
                    // ASCII characters plus one two-byte character give 12 bytes from 11
                    // characters, and writing a different number of bytes than declared makes the
                    // request fail. A null body on a POST throws here and ends in the general
                    // catch below.
                    byte[] bytes = Encoding.UTF8.GetBytes(api.body);
                    httpWebRequest.ContentLength = bytes.Length;
                    httpWebRequest.ContentType = api.contentType;

                    Stream requestStream = httpWebRequest.GetRequestStream();
                    requestStream.Write(bytes, 0, bytes.Length);
                    requestStream.Close();
                }
                // GetResponse throws WebException for 4xx and 5xx answers, so this path only sees
                // success codes. Error answers are handled in the WebException catch.
                var httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
                StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                var result = streamReader.ReadToEnd();
                // Closing the reader closes the response, which frees its connection for the
                // next call; without it, Mono's two connections per host run out.
                streamReader.Close();
                api.response = result;
                // Success codes are stored as text. OK becomes "200" and any other code keeps its
                // enum name, such as "Created" or "NoContent". The callers test httpStatus ==
                // "200", so only a plain OK counts as success.
                if (httpWebResponse.StatusCode.ToString() == "OK")
                {
                    api.httpStatus = "200";
                }
                else
                {
                    api.httpStatus = httpWebResponse.StatusCode.ToString();
                }
                api.httpDescription = httpWebResponse.StatusDescription.ToString();
                // The request is logged only after response and status are set, so the stored row
                // carries both.
                ret = pushAPIRequestToDB(api, APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, APITokenDetails.FunctionName);
                Log("callWebService", "END", "Response : " + result, DateTime.Now);
            }
            catch (WebException e)
            {
                // Error answers arrive here. When the server sent a response, httpStatus is the
                // enum name, for example "Unauthorized" or "InternalServerError", and response is
                // the error body that callers search for phrases such as "Unknown Error". Without
                // one (timeout, name lookup, refused connection), response holds the exception
                // message and httpStatus and httpDescription are empty.
                Log("callWebService", "ERROR", "WebException message : " + e.Message, DateTime.Now);
                var httpWebResponse = e.Response as HttpWebResponse;
                string message = "";
                if (httpWebResponse == null)
                {
                    message = "WebException Error Message : " + e.Message;
                }
                else
                {
                    // The error body is read the same way as a success body, and closing the
                    // reader releases the response.
                    StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.GetEncoding("UTF-8"));
                    message = streamReader.ReadToEnd();
                    streamReader.Close();
                }
                api.response = message;
                api.httpStatus = httpWebResponse == null ? "" : httpWebResponse.StatusCode.ToString();
                api.httpDescription = httpWebResponse == null ? "" : httpWebResponse.StatusDescription.ToString();
                // Failed exchanges are logged too, so the request table holds every attempt a
                // caller's retry loop makes.
                ret = pushAPIRequestToDB(api, APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, APITokenDetails.FunctionName);
            }
            catch (Exception e)
            {
                // Other exceptions, such as a malformed address or a null body, are only logged.
                // api keeps whatever response and httpStatus it held before the call, and no
                // request row is written.
                Log("callWebService", "ERROR", "Exception message : " + e.Message, DateTime.Now);
            }
        }
        /// <summary>
        /// Exchanges APITokenDetails.refresh_token for a new token by form POST, then rewrites the
        /// API_Requests row whose ID is APITokenDetails.ID with the new values and status ACTIVE.
        /// The token it returns has expires_in as an absolute timestamp, not a number of seconds.
        /// It returns null when the answer is not "200", the body cannot be parsed or anything
        /// throws, and the row is then left unchanged.
        /// </summary>
        public APIRequest GetAccessTokenFromRefreshToken(APIRequest APITokenDetails)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            APIRequest token = null;
            try
            {
                Log("GetAccessTokenFromRefreshToken", "START", "No Parameters are available", DateTime.Now);
                RestAPIRequest api = new RestAPIRequest();
                api.contentType = URLEncodedContent;
                api.methodType = "POST";
                api.requireAuthorization = true;
                // The path, form values and base address come from the utilities loaded for the
                // current mode, since getAppUtilities selects rows by isProduction.
                api.URL = isProduction ? PSD2_ASTRO_GetAccessTokenFromRefreshToken : PSD2_ASTRO_GetAccessTokenFromRefreshToken;
                Dictionary<string, string> body = new Dictionary<string, string>();
                body.Add("client_id", isProduction ? PSD2_ASTRO_client_id : PSD2_ASTRO_client_id);
                body.Add("grant_type", isProduction ? PSD2_ASTRO_grant_type : PSD2_ASTRO_grant_type);
                body.Add("scope", isProduction ? PSD2_ASTRO_scope : PSD2_ASTRO_scope);
                body.Add("refresh_token", APITokenDetails.refresh_token);
                // The four pairs become client_id=...&grant_type=...&scope=...&refresh_token=...,
                // with each value percent-encoded.
                api.body = convertBodyToString(body);
                api.BankURI = isProduction ? PSD2_ASTRO_BankApiURL : PSD2_ASTRO_BankApiURL;
                //no need for headers
                APITokenDetails.FunctionName = "ASTRO_GetAccessTokenFromRefreshToken";
                // FunctionName was set just above so the logged request row is labelled
                // ASTRO_GetAccessTokenFromRefreshToken. The same object carries that label into
                // later calls until they overwrite it.
                callWebService(ref api, APITokenDetails);
                // responseNotParsable starts true and becomes false only after a "200" body
                // deserializes. Any other status therefore reaches the null-token branch without
                // an exception.
                bool responseNotParsable = true;
                try
                {
                    // A null httpStatus throws on ToString here, and the inner catch treats it
                    // like an unparsable body.
                    if (api.httpStatus.ToString() == "200")
                    {
                        token = deserializeJSON<APIRequest>(api.response);
                        responseNotParsable = false;
                    }
                }
                catch (Exception Ex)
                {
                    Log("PROCESS", "ERROR", "Post token response not parsable", DateTime.Now);
                    responseNotParsable = true;
                }
                if (!responseNotParsable)
                {
                    //ADD expires in &refresh_token_expires_in 
                    token.expires_in = DateTime.Now.AddSeconds(double.Parse(token.expires_in)).ToString("yyyyMMddHHmmssfff");
                    // refresh_token_expires_in gets the same conversion. A response without it
                    // therefore fails here, and nothing is written to the database.
                    token.refresh_token_expires_in = DateTime.Now.AddSeconds(double.Parse(token.refresh_token_expires_in)).ToString("yyyyMMddHHmmssfff");

                    conn = new SqlConnection(conString);
                    cmd = new SqlCommand();
                    //ADD TOKEN TO DB
                    if (isTrace)
                    {
                        Log("GetAccessTokenFromRefreshToken", "AddReturnedTokenFrom Api to DB", "token_type : " + token.token_type + ", expires_in : " + token.expires_in, DateTime.Now);
                    }

                    // Rewrites the stored token row in place by ID. If APITokenDetails.ID matches
                    // no row, zero rows change and the log says "Token added : False", but the new
                    // token is still returned.
                    string sqlInsert1 = "Update API_Requests set access_token = @access_token,expires_in = @expires_in,scope = @scope, refresh_token = @refresh_token,refresh_token_expires_in = @refresh_token_expires_in,subscriptionId = @subscriptionId, token_type= @token_type,consented_on=@consented_on,APIStatus=@APIStatus,DateUpdated=@DateUpdated where ID=@ID";
                    cmd.Connection = conn;
                    if (conn != null)
                    {
                        if (conn.State == System.Data.ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                    if (isTrace)
                    {
                        Log("GetAccessTokenFromRefreshToken", "DBConnection", "Opened", DateTime.Now);
                        conn.Open();
                    }
                    else
                    {
                        conn.Open();
                    }
                    cmd.CommandText = sqlInsert1;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@ID", APITokenDetails.ID);
                    cmd.Parameters.AddWithValue("@refresh_token_expires_in", token.refresh_token_expires_in);
                    cmd.Parameters.AddWithValue("@consented_on", token.consented_on);
                    cmd.Parameters.AddWithValue("@token_type", token.token_type);
                    cmd.Parameters.AddWithValue("@access_token", token.Access_Token);
                    cmd.Parameters.AddWithValue("@expires_in", token.expires_in);
                    cmd.Parameters.AddWithValue("@scope", token.Scope);
                    cmd.Parameters.AddWithValue("@refresh_Token", token.refresh_token);
                    cmd.Parameters.AddWithValue("@APIStatus", "ACTIVE");
                    // A missing subscriptionId is written as SQL NULL through DBNull.Value rather
                    // than as an empty string.
                    if (!string.IsNullOrEmpty(token.subscriptionId))
                        cmd.Parameters.AddWithValue("@subscriptionId", token.subscriptionId);
                    else
                        cmd.Parameters.AddWithValue("@subscriptionId", DBNull.Value);
                    // DateUpdated is a 17-digit yyyyMMddHHmmssfff string, the same text format as
                    // expires_in.
                    cmd.Parameters.AddWithValue("@DateUpdated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                    int i = cmd.ExecuteNonQuery();
                    conn.Close();
                    // The row count only feeds the log line. The method returns the token whether
                    // or not the update matched a row.
                    string status = (i >= 1).ToString();
                    if (isTrace)
                    {
                        Log("GetAccessTokenFromRefreshToken", "DBConnection", "Closed", DateTime.Now);
                    }
                    Log("GetAccessTokenFromRefreshToken", "END", "Token added : " + status, DateTime.Now);

                }
                else
                {
                    Log("GetAccessTokenFromRefreshToken", "END", "Token instance null", DateTime.Now);
                    token = null;
                }
            }
            catch (Exception e)
            {
                Log("GetAccessTokenFromRefreshToken", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                token = null;
            }
            finally
            {
                // Closes the connection when an exception left it open. On the normal path it was
                // already closed after ExecuteNonQuery.
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
            return token;
        }
        /// <summary>
        /// Requests a client-credentials token with client_id, grant_type, scope and
        /// APITokenDetails.client_secret, then overwrites the access-token columns of the
        /// API_Requests row with ID APITokenDetails.ID. Unlike GetAccessTokenFromRefreshToken, it
        /// leaves refresh_token, refresh_token_expires_in and subscriptionId as they are. It
        /// returns the token with an absolute expires_in, or null on a non-200 answer, a parse
        /// failure or an exception. getBOCAccountStatement calls it when both the stored and the
        /// generated token have expired.
        /// </summary>
        public APIRequest getClientCredential(APIRequest APITokenDetails)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            APIRequest token = null;
            try
            {
                Log("getClientCredential", "START", "No Parameters are available", DateTime.Now);

                RestAPIRequest api = new RestAPIRequest();
                api.contentType = URLEncodedContent;
                api.methodType = "POST";
                api.requireAuthorization = true;
                // The token path comes from PSD2_BOC_ClientCredential and the base address from
                // PSD2_BOC_BankApiURL, both filled by setUtilities.
                api.URL = PSD2_BOC_ClientCredential;
                Dictionary<string, string> body = new Dictionary<string, string>();
                body.Add("client_id", isProduction ? PSD2_BOC_client_id : PSD2_BOC_client_id);
                body.Add("grant_type", isProduction ? PSD2_BOC_grant_type : PSD2_BOC_grant_type);
                body.Add("scope", isProduction ? PSD2_BOC_scope : PSD2_BOC_scope);
                body.Add("client_secret", APITokenDetails.client_secret);
                api.body = convertBodyToString(body);
                api.BankURI = isProduction ? PSD2_BOC_BankApiURL : PSD2_BOC_BankApiURL;
                //no need for headers

                APITokenDetails.FunctionName = "BOC_ClientCredential";
                callWebService(ref api, APITokenDetails);
                bool responseNotParsable = true;
                try
                {
                    if (api.httpStatus.ToString() == "200")
                    {
                        token = deserializeJSON<APIRequest>(api.response);
                        responseNotParsable = false;
                    }
                }
                catch (Exception)
                {
                    Log("PROCESS", "ERROR", "Post token response not parsable", DateTime.Now);
                    responseNotParsable = true;
                }
                if (!responseNotParsable)
                {
                    //ADD expires in
                    token.expires_in = DateTime.Now.AddSeconds(double.Parse(token.expires_in)).ToString("yyyyMMddHHmmssfff");

                    conn = new SqlConnection(conString);
                    cmd = new SqlCommand();
                    //ADD TOKEN TO DB
                    if (isTrace)
                    {
                        Log("getClientCredential", "AddReturnedTokenFrom Api to DB", "token_type : " + token.token_type + ", expires_in : " + token.expires_in, DateTime.Now);
                    }

                    // Only the access token, expiry, scope, token type, consent date, status and
                    // update time change. Any refresh token already stored on the row stays in
                    // place.
                    string sqlInsert1 = "Update API_Requests set access_token = @access_token,expires_in = @expires_in,scope = @scope,token_type= @token_type,consented_on=@consented_on,APIStatus=@APIStatus,DateUpdated=@DateUpdated where ID=@ID";
                    cmd.Connection = conn;
                    if (conn != null)
                    {
                        if (conn.State == System.Data.ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                    if (isTrace)
                    {
                        Log("getClientCredential", "DBConnection", "Opened", DateTime.Now);
                        conn.Open();
                    }
                    else
                    {
                        conn.Open();
                    }
                    cmd.CommandText = sqlInsert1;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@ID", APITokenDetails.ID);
                    cmd.Parameters.AddWithValue("@consented_on", token.consented_on);
                    cmd.Parameters.AddWithValue("@token_type", token.token_type);
                    cmd.Parameters.AddWithValue("@access_token", token.Access_Token);
                    cmd.Parameters.AddWithValue("@expires_in", token.expires_in);
                    cmd.Parameters.AddWithValue("@scope", token.Scope);
                    cmd.Parameters.AddWithValue("@APIStatus", "ACTIVE");
                    cmd.Parameters.AddWithValue("@DateUpdated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                    int i = cmd.ExecuteNonQuery();
                    conn.Close();
                    string status = (i >= 1).ToString();

                    if (isTrace)
                    {
                        Log("getClientCredential", "DBConnection", "Closed", DateTime.Now);
                    }

                    Log("getClientCredential", "END", "Token added : " + status, DateTime.Now);

                }
                else
                {
                    Log("getClientCredential", "END", "Token instance null", DateTime.Now);
                    token = null;
                }
            }
            catch (Exception e)
            {
                Log("getClientCredential", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                token = null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
            return token;
        }
        /// <summary>
        /// Runs the same client-credential exchange as getClientCredential but with GET, then
        /// writes the result to the API_Requests row including the refresh and subscription
        /// columns. Columns the response lacks are stored as SQL NULL. The exchange is logged under
        /// the same FunctionName, BOC_ClientCredential. It returns the token, or null on a non-200
        /// answer, a parse failure or an exception.
        /// </summary>
        public APIRequest RetrieveSubscription(APIRequest APITokenDetails)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            APIRequest token = null;
            try
            {
                Log("RetrieveSubscription", "START", "No Parameters are available", DateTime.Now);

                RestAPIRequest api = new RestAPIRequest();
                api.contentType = URLEncodedContent;
                api.methodType = "GET";
                api.requireAuthorization = true;
                api.URL = isProduction ? PSD2_BOC_ClientCredential : PSD2_BOC_ClientCredential;
                Dictionary<string, string> body = new Dictionary<string, string>();
                body.Add("client_id", isProduction ? PSD2_BOC_client_id : PSD2_BOC_client_id);
                body.Add("grant_type", isProduction ? PSD2_BOC_grant_type : PSD2_BOC_grant_type);
                body.Add("scope", isProduction ? PSD2_BOC_scope : PSD2_BOC_scope);
                body.Add("client_secret", APITokenDetails.client_secret);
                api.body = convertBodyToString(body);
                api.BankURI = isProduction ? PSD2_BOC_BankApiURL : PSD2_BOC_BankApiURL;
                //no need for headers

                APITokenDetails.FunctionName = "BOC_ClientCredential";
                callWebService(ref api, APITokenDetails);
                bool responseNotParsable = true;
                try
                {
                    if (api.httpStatus.ToString() == "200")
                    {
                        token = deserializeJSON<APIRequest>(api.response);
                        responseNotParsable = false;
                    }
                }
                catch (Exception)
                {
                    Log("PROCESS", "ERROR", "Post token response not parsable", DateTime.Now);
                    responseNotParsable = true;
                }
                if (!responseNotParsable)
                {
                    //ADD expires in
                    token.expires_in = DateTime.Now.AddSeconds(double.Parse(token.expires_in)).ToString("yyyyMMddHHmmssfff");

                    conn = new SqlConnection(conString);
                    cmd = new SqlCommand();
                    //ADD TOKEN TO DB
                    if (isTrace)
                    {
                        Log("RetrieveSubscription", "AddReturnedTokenFrom Api to DB", "token_type : " + token.token_type + ", expires_in : " + token.expires_in, DateTime.Now);
                    }

                    string sqlInsert1 = "Update API_Requests set access_token = @access_token,expires_in = @expires_in,scope = @scope, refresh_token = @refresh_token,refresh_token_expires_in = @refresh_token_expires_in,subscriptionId = @subscriptionId, token_type= @token_type,consented_on=@consented_on,APIStatus=@APIStatus,DateUpdated=@DateUpdated where ID=@ID";
                    cmd.Connection = conn;
                    if (conn != null)
                    {
                        if (conn.State == System.Data.ConnectionState.Open)
                        {
                            conn.Close();
                        }
                    }
                    if (isTrace)
                    {
                        Log("RetrieveSubscription", "DBConnection", "Opened", DateTime.Now);
                        conn.Open();
                    }
                    else
                    {
                        conn.Open();
                    }
                    cmd.CommandText = sqlInsert1;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@ID", APITokenDetails.ID);
                    // Empty or missing refresh fields become SQL NULL, so a response without them
                    // clears whatever the row held before.
                    if (!string.IsNullOrEmpty(token.refresh_token_expires_in))
                        cmd.Parameters.AddWithValue("@refresh_token_expires_in", token.refresh_token_expires_in);
                    else
                        cmd.Parameters.AddWithValue("@refresh_token_expires_in", DBNull.Value);
                    cmd.Parameters.AddWithValue("@consented_on", token.consented_on);
                    cmd.Parameters.AddWithValue("@token_type", token.token_type);
                    cmd.Parameters.AddWithValue("@access_token", token.Access_Token);
                    cmd.Parameters.AddWithValue("@expires_in", token.expires_in);
                    cmd.Parameters.AddWithValue("@scope", token.Scope);
                    if (!string.IsNullOrEmpty(token.refresh_token))
                        cmd.Parameters.AddWithValue("@refresh_Token", token.refresh_token);
                    else
                        cmd.Parameters.AddWithValue("@refresh_Token", DBNull.Value); cmd.Parameters.AddWithValue("@APIStatus", "ACTIVE");
                    if (!string.IsNullOrEmpty(token.subscriptionId))
                        cmd.Parameters.AddWithValue("@subscriptionId", token.subscriptionId);
                    else
                        cmd.Parameters.AddWithValue("@subscriptionId", DBNull.Value);
                    cmd.Parameters.AddWithValue("@DateUpdated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                    int i = cmd.ExecuteNonQuery();
                    conn.Close();
                    string status = (i >= 1).ToString();

                    if (isTrace)
                    {
                        Log("RetrieveSubscription", "DBConnection", "Closed", DateTime.Now);
                    }

                    Log("RetrieveSubscription", "END", "Token added : " + status, DateTime.Now);

                }
                else
                {
                    Log("RetrieveSubscription", "END", "Token instance null", DateTime.Now);
                    token = null;
                }
            }
            catch (Exception e)
            {
                Log("getClientCredential", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                token = null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
            return token;
        }
        /// <summary>
        /// This builds an application/x-www-form-urlencoded body such as
        /// "client_id=a&amp;grant_type=b&amp;scope=c" by joining key=value pairs with '&amp;' and
        /// dropping the trailing '&amp;'. Keys are inserted as they are and values
        /// percent-encoded. The order is the dictionary's enumeration order.
        /// </summary>
        public string convertBodyToString(Dictionary<string, string> body)
        {
            string res = "";
            foreach (KeyValuePair<string, string> haeder in body)
            {
                // For example, a scope of "read write" goes out as read%20write, and a null
                // client_secret goes out as an empty value after "client_secret=".
                res += "" + haeder.Key + "=" + Uri.EscapeDataString(haeder.Value ?? "") + "&";
            }
            // An empty dictionary leaves res empty, and Substring(0, -1) then throws
            // ArgumentOutOfRangeException. The callers here always pass four pairs.
            return res.Substring(0, res.Length - 1);
        }
        /// <summary>
        /// Inserts one row per HTTP exchange into PSD2_API_Requests in the log database and returns
        /// the new row id as text, or "error" if anything fails. callWebService calls it after both
        /// successful and failed exchanges. Null or empty request text fields are stored as empty
        /// strings.
        /// </summary>
        public string pushAPIRequestToDB(RestAPIRequest APIrequest, string UserID, string BankID, string AccountID, string FunctionName)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("pushAPIRequestToDB", "START", "methodType : " + APIrequest.methodType + " - UserID : " + UserID + " - BankID : " + BankID + " - AccountID: " + AccountID + "- FunctionName : " + FunctionName, DateTime.Now);

                conn = new SqlConnection(LogConString);
                cmd = new SqlCommand();
                //INSERT TO DB

                string sqlInsert = "insert into PSD2_API_Requests (UserID,BankID,AccountID,FunctionName,methodType,URL,contentType,body,headers,response,requireAuthorization,DateCreated,httpStatus)" +
                    "  output inserted.id values ( @UserID,@BankID,@AccountID,@FunctionName,@methodType,@URL,@contentType,@body,@headers,@response,@requireAuthorization,@DateCreated,@httpStatus) ";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = sqlInsert;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@BankID", BankID);
                cmd.Parameters.AddWithValue("@AccountID", AccountID);
                cmd.Parameters.AddWithValue("@FunctionName", FunctionName);
                cmd.Parameters.AddWithValue("@methodType", string.IsNullOrEmpty(APIrequest.methodType) ? "" : APIrequest.methodType);
                cmd.Parameters.AddWithValue("@URL", string.IsNullOrEmpty(APIrequest.URL) ? "" : APIrequest.URL);
                cmd.Parameters.AddWithValue("@contentType", string.IsNullOrEmpty(APIrequest.contentType) ? "" : APIrequest.contentType);
                cmd.Parameters.AddWithValue("@body", string.IsNullOrEmpty(APIrequest.body) ? "" : APIrequest.body);
                // Headers are stored as JSON. A null headers dictionary serializes to the text
                // "null", which is not empty, so that text is stored.
                cmd.Parameters.AddWithValue("@headers", string.IsNullOrEmpty(serializeToJSON(APIrequest.headers)) ? "" : serializeToJSON(APIrequest.headers));
                cmd.Parameters.AddWithValue("@response", string.IsNullOrEmpty(APIrequest.response) ? "" : APIrequest.response);
                cmd.Parameters.AddWithValue("@requireAuthorization", APIrequest.requireAuthorization);
                // DateCreated here is the 15-digit yyMMddHHmmssfff form, two digits shorter than
                // the yyyyMMddHHmmssfff stamps in PSD2_SrvLogs and API_Requests.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                cmd.Parameters.AddWithValue("@httpStatus", string.IsNullOrEmpty(APIrequest.httpStatus) ? "" : APIrequest.httpStatus);
                // OUTPUT inserted.id makes the INSERT return the new identity as a one-row result.
                // ExecuteScalar reads it, and the cast expects an int value.
                int i = (int)cmd.ExecuteScalar();
                conn.Close();
                string status = (i >= 1).ToString();
                if (isTrace)
                {
                    Log("pushAPIRequestToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushAPIRequestToDB", "END", "API added : " + status + ", GeneratedID : " + i, DateTime.Now);

                return i.ToString();

            }
            catch (Exception e)
            {
                Log("pushAPIRequestToDB", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                // A failure returns the text "error" instead of throwing, so a logging problem
                // never interrupts the bank call that triggered it.
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Builds the shared instance on first use. The constructor runs at that point, so problems
        /// in the configuration file surface on that first call.
        /// </summary>
        public static Global getInstance()
        {
            if (SelfInstance == null)
            {
                SelfInstance = new Global();
            }
            return SelfInstance;
        }

        /// <summary>
        /// Copies scheduler values from a dictionary by parsing each value's ToString(). Every key
        /// must be present and parse. Otherwise KeyNotFoundException or FormatException stops the
        /// method, leaving the fields assigned so far updated and the rest unchanged. The scheduled
        /// time comes from the key "scheduledTime", not "srv_scheduledTime".
        /// </summary>
        public void setPSD2srvConfigUtilities(Dictionary<string, object> PSD2srvConfigUtilities)
        {
            srv_MsTimeDelay = long.Parse(PSD2srvConfigUtilities["srv_MsTimeDelay"].ToString());
            srv_autoSwitch = bool.Parse(PSD2srvConfigUtilities["srv_autoSwitch"].ToString());
            srv_scheduledTime = long.Parse(PSD2srvConfigUtilities["scheduledTime"].ToString());
            srv_minutesToNotifyMaintenance = double.Parse(PSD2srvConfigUtilities["srv_minutesToNotifyMaintenance"].ToString());
            ContactPhoneNumber = PSD2srvConfigUtilities["ContactPhoneNumber"].ToString();
            MaxTranCount = long.Parse(PSD2srvConfigUtilities["MaxTranCount"].ToString());
            TimeTranInterval = int.Parse(PSD2srvConfigUtilities["TimeTranInterval"].ToString());
        }
        /// <summary>
        /// Only isProduction is taken. Call this before getAppUtilities, which selects Utilities
        /// rows by that flag.
        /// </summary>
        public void setServiceUtilities(Dictionary<string, object> serviceUtilities)
        {
            isProduction = bool.Parse(serviceUtilities["isProduction"].ToString());
        }
        /// <summary>
        /// Assigns each endpoint, scope and id field from the dictionary under the field's own
        /// name. A missing key throws KeyNotFoundException and leaves the earlier assignments in
        /// place. Values are stored untrimmed; only getBOCAccountStatement trims the tppId and
        /// journeyId it sends.
        /// </summary>
        public void setUtilities(Dictionary<string, string> utilities)
        {
            PSD2_ASTRO_client_id = utilities["PSD2_ASTRO_client_id"];
            PSD2_BOC_client_id = utilities["PSD2_BOC_client_id"];
            PSD2_ASTRO_GetAccountDetails = utilities["PSD2_ASTRO_GetAccountDetails"];
            PSD2_ASTRO_GetAccessTokenFromRefreshToken = utilities["PSD2_ASTRO_GetAccessTokenFromRefreshToken"];
            PSD2_ASTRO_grant_type = utilities["PSD2_ASTRO_grant_type"];
            PSD2_ASTRO_scope = utilities["PSD2_ASTRO_scope"];
            PSD2_ASTRO_GetAccountsTransactions = utilities["PSD2_ASTRO_GetAccountsTransactions"];
            PSD2_ASTRO_BankApiURL = utilities["PSD2_ASTRO_BankApiURL"];
            PSD2_BOC_scope = utilities["PSD2_BOC_scope"];
            PSD2_BOC_grant_type = utilities["PSD2_BOC_grant_type"];
            PSD2_BOC_ClientCredential = utilities["PSD2_BOC_ClientCredential"];
            PSD2_BOC_GetAvlBalance = utilities["PSD2_BOC_GetAvlBalance"];
            PSD2_BOC_GetAccStatement = utilities["PSD2_BOC_GetAccStatement"];
            PSD2_Hellenic_GetAccounts = utilities["PSD2_Hellenic_GetAccounts"];
            PSD2_Hellenic_GetAccStatement = utilities["PSD2_Hellenic_GetAccStatement"];

            PSD2_BOC_BankApiURL = utilities["PSD2_BOC_BankApiURL"];
            PSD2_BOC_tppId = utilities["PSD2_BOC_tppId"];
            PSD2_BOC_journeyId = utilities["PSD2_BOC_journeyId"];
        }

        /// <summary>
        /// Returns the current settings as "name:value," pairs separated by CRLF, for writing to a
        /// log. It covers the PSD2_* strings and some srv_* values. MaxTranCount, TimeTranInterval,
        /// srv_scheduledTime and ContactPhoneNumber are not included.
        /// </summary>
        public string getMemberVariables()
        {
            string res = "\r\n" +
 "srv_autoSwitch:" + srv_autoSwitch.ToString() + ",\r\n" +
 "srv_MsTimeDelay:" + srv_MsTimeDelay + ",\r\n" +
 "isProduction:" + isProduction.ToString() + ",\r\n" +
 "PSD2_ASTRO_client_id:" + PSD2_ASTRO_client_id + ", \r\n" +
 "PSD2_BOC_client_id:" + PSD2_BOC_client_id + ", \r\n" +
 "PSD2_ASTRO_scope:" + PSD2_ASTRO_scope + ",\r\n" +
 "PSD2_ASTRO_GetAccessTokenFromRefreshToken:" + PSD2_ASTRO_GetAccessTokenFromRefreshToken + ",\r\n" +
 "PSD2_ASTRO_GetAccountDetails:" + PSD2_ASTRO_GetAccountDetails + ",\r\n" +
 "PSD2_ASTRO_grant_type:" + PSD2_ASTRO_grant_type + ",\r\n" +
 "PSD2_ASTRO_GetAccountsTransactions:" + PSD2_ASTRO_GetAccountsTransactions + ",\r\n" +
 "PSD2_BOC_ClientCredential:" + PSD2_BOC_ClientCredential + ",\r\n" +
 "PSD2_BOC_GetAccStatement:" + PSD2_BOC_GetAccStatement + ",\r\n" +
 "PSD2_Hellenic_GetAccounts:" + PSD2_Hellenic_GetAccounts + ",\r\n" +
 "PSD2_Hellenic_GetAccStatement:" + PSD2_Hellenic_GetAccStatement + ",\r\n" +
 "PSD2_ASTRO_BankApiURL:" + PSD2_ASTRO_BankApiURL + ",\r\n" +
 "PSD2_BOC_BankApiURL:" + PSD2_BOC_BankApiURL + ",\r\n" +
 "PSD2_BOC_GetAvlBalance:" + PSD2_BOC_GetAvlBalance + ",\r\n" +
 "PSD2_BOC_tppId:" + PSD2_BOC_tppId + ",\r\n" +
 "PSD2_BOC_journeyId:" + PSD2_BOC_journeyId + ",\r\n" +
 "PSD2_BOC_scope:" + PSD2_BOC_scope + ",\r\n" +
 "PSD2_BOC_grant_type:" + PSD2_BOC_grant_type + ",\r\n" +
 "srv_minutesToNotifyMaintenance:" + srv_minutesToNotifyMaintenance;
            return res;
        }
        /// <summary>
        /// Writes one row to PSD2_SrvLogs in the log database, carrying srvName and the date as a
        /// 17-digit yyyyMMddHHmmssfff string. When the insert does not report exactly one row, or
        /// throws, the event goes to the daily text file instead. Log never calls itself and
        /// catches its own failures, which is why the other methods can call it from their catch
        /// blocks.
        /// </summary>
        public void Log(string eventName, string eventType, string description, DateTime date)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            // Counter shared by the text-file retry loops below, capping them at five writes.
            int textFileAttempts = 0;
            try
            {
                conn = new SqlConnection(LogConString);
                cmd = new SqlCommand();
                string sqlInsert = "insert into PSD2_SrvLogs (srv_Name,eventName,eventType,description,date) values (@srv_Name,@eventName,@eventType,@description,@date) ";
                cmd.CommandText = sqlInsert;
                cmd.Connection = conn;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@srv_Name", srvName);
                cmd.Parameters.AddWithValue("@eventName", eventName);
                cmd.Parameters.AddWithValue("@eventType", eventType);
                cmd.Parameters.AddWithValue("@description", description);
                cmd.Parameters.AddWithValue("@date", date.ToString("yyyyMMddHHmmssfff"));
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                conn.Open();
                int i = cmd.ExecuteNonQuery();
                conn.Close();
                if (i != 1)
                {
                    // logTextFile returns false once the line is written and true when it fails,
                    // so this loop retries the text file until one write succeeds, at most five
                    // times. It is only reached when the insert did not report exactly one row.
                    while (logTextFile(eventName, eventType, description, date) && ++textFileAttempts < 5)
                    {
                        //log in text file till successfull
                    }
                }
            }
            catch (Exception e)
            {
                logTextFile("ERROR", "Exception in LogService Function", e.Message, DateTime.Now);
                // The exception text was written to the file above as its own entry. This loop
                // then retries the original event until the file write succeeds, at most five
                // times, so a log call never throws back to the caller and never hangs it.
                while (logTextFile(eventName, eventType, description, date) && ++textFileAttempts < 5)
                {
                    //log in text file till successfull
                }
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// This returns false on success and true on failure, the reverse of the usual convention.
        /// Log relies on that: its while loops retry while this returns true.
        /// </summary>
        public bool logTextFile(string eventName, string eventType, string description, DateTime date)
        {
            FileStream fileStream = null;
            try
            {
                // The service's own assembly gives its folder; under mono-service,
                // Application.ExecutablePath names the host instead.
                string exePath = Path.GetDirectoryName(typeof(Global).Assembly.Location);
                // The folder is chosen from the current time, not from the date argument, so an
                // event stamped just before midnight but written after it goes into the next day's
                // folder and file.
                string path = exePath + "/PSD2_SrvLogs/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("dd");
                // CreateDirectory leaves existing folders as they are, so calling it on every
                // write changes nothing once the day's folder exists.
                Directory.CreateDirectory(path);
                string logFilePath = path + "/" + DateTime.Now.ToString("dd") + ".txt";
                // FileMode.Append creates the file if it is missing and writes at its end. If
                // another writer holds the file, this throws, the method returns true, and Log
                // tries again.
                fileStream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write);
                StringBuilder stringBuilder = new StringBuilder();
                // The date is appended with DateTime's default ToString, so its text follows the
                // current culture, unlike the fixed digits used in the database rows.
                stringBuilder.Append("eventName : ")
                    .Append(eventName)
                    .Append(", eventType : ")
                    .Append(eventType)
                    .Append(", description : \"")
                    .Append(description)
                    .Append("\", date : ")
                    .Append(date);
                StreamWriter streamWriter = new StreamWriter(fileStream);
                streamWriter.WriteLine(stringBuilder.ToString());
                streamWriter.Close();
                return false;
            }
            catch (Exception e)
            {
                return true;
            }
            finally
            {
                // The writer closes the stream when it gets that far; otherwise this frees the
                // day's file for the next write.
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }
        /// <summary>
        /// Loads every User_PSD2_Accounts row whose status is not "Inactive", joined with its
        /// PSD2_Banks row for bank name, addresses and client credentials, ordered by user and then
        /// bank. It returns an empty list when nothing matches and null on any exception, so
        /// callers must tell those two cases apart.
        /// </summary>
        public List<UserPSD2Accounts> GetUserPSD2ActiveAccounts()
        {
            UserPSD2Accounts userAccount = null;
            List<UserPSD2Accounts> listUserAccounts = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            AESEncDecryption aESEncDecryption = new AESEncDecryption();
            try
            {
                Log("GetUserPSD2ActiveAccounts", "START", "No parameters available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                listUserAccounts = new List<UserPSD2Accounts>();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("GetUserPSD2ActiveAccounts", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                // The LEFT JOIN keeps accounts whose BankID has no PSD2_Banks row, and their bank
                // columns are mapped to empty strings below. Rows with a NULL status are left out,
                // because NULL <> 'Inactive' is not true in SQL.
                cmd.CommandText = "select u.*,p.BankName,p.RedirectURL,p.URL,p.ClientID,p.ConsentURL,p.ClientSecret from User_PSD2_Accounts u left join PSD2_Banks p ON u.BankID = p.ID where u.status <> @status order by u.UserID,u.BankID";
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@status", "Inactive");

                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        userAccount = new UserPSD2Accounts();
                        userAccount.UserID = reader["UserID"] == DBNull.Value ? "" : reader["UserID"].ToString();
                        userAccount.BankID = reader["BankID"] == DBNull.Value ? "" : reader["BankID"].ToString();
                        userAccount.AccountID = reader["AccountID"] == DBNull.Value ? "" : reader["AccountID"].ToString();
                        // What reaches AesDecryptString is the column text upper-cased and
                        // trimmed, not the raw stored value.
                        userAccount.AccountNo = reader["AccountNo"] == DBNull.Value ? "" : aESEncDecryption.AesDecryptString(reader["AccountNo"].ToString().ToUpper().Trim(), "ACCOUNT_NO_KEY_PLACEHOLDER");
                        userAccount.AccountDesc = reader["AccountDesc"] == DBNull.Value ? "" : reader["AccountDesc"].ToString();
                        userAccount.Currency = reader["Currency"] == DBNull.Value ? "" : reader["Currency"].ToString();
                        // HistoryConsent is false when NULL. Otherwise bool.Parse needs "True" or
                        // "False" text, which is what a bit column gives through ToString().
                        userAccount.HistoryConsent = reader["HistoryConsent"] != DBNull.Value && bool.Parse(reader["HistoryConsent"].ToString());
                        userAccount.DateCreated = reader["DateCreated"] == DBNull.Value ? "" : reader["DateCreated"].ToString();

                        userAccount.BankName = reader["BankName"] == DBNull.Value ? "" : reader["BankName"].ToString();
                        userAccount.RedirectURL = reader["RedirectURL"] == DBNull.Value ? "" : reader["RedirectURL"].ToString();
                        userAccount.URL = reader["URL"] == DBNull.Value ? "" : reader["URL"].ToString();
                        userAccount.ClientID = reader["ClientID"] == DBNull.Value ? "" : reader["ClientID"].ToString();
                        userAccount.ConsentURL = reader["ConsentURL"] == DBNull.Value ? "" : reader["ConsentURL"].ToString();
                        userAccount.ClientSecret = reader["ClientSecret"] == DBNull.Value ? "" : reader["ClientSecret"].ToString();
                        userAccount.Status = reader["Status"] == DBNull.Value ? "" : reader["Status"].ToString();

                        listUserAccounts.Add(userAccount);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    Log("GetUserPSD2ActiveAccounts", "DBConnection", "Closed", DateTime.Now);
                }
                Log("GetUserPSD2ActiveAccounts", "END", "List size : " + listUserAccounts.Count, DateTime.Now);
                return listUserAccounts;
            }
            catch (Exception e)
            {
                Log("GetUserPSD2ActiveAccounts", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Loads the PSD2_Banks row with the given ID and derives UserIDRequired and isAstro from
        /// its name. If no row matches, BankInfo[0] throws, the catch logs it, and the method
        /// returns null. If several rows match, the first one read is returned.
        /// </summary>
        public PSD2Bank GetPSD2Bank(string BankId)
        {
            PSD2Bank Bank = null;
            List<PSD2Bank> BankInfo = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            AESEncDecryption aESEncDecryption = new AESEncDecryption();
            try
            {
                Log("GetPSD2Bank", "START", "No parameters available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                BankInfo = new List<PSD2Bank>();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("GetPSD2Bank", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = "select * from PSD2_Banks where ID = @BankId";
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@BankId", BankId);
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Bank = new PSD2Bank();

                        Bank.ID = reader["ID"] == DBNull.Value ? 0 : int.Parse(reader["ID"].ToString());
                        Bank.BankName = reader["BankName"] == DBNull.Value ? "" : reader["BankName"].ToString();
                        Bank.isPSD2 = reader["isPSD2"] == DBNull.Value ? 0 : int.Parse(reader["isPSD2"].ToString());
                        Bank.URL = reader["URL"] == DBNull.Value ? "" : reader["URL"].ToString();
                        Bank.ClientID = reader["ClientID"] == DBNull.Value ? "" : reader["ClientID"].ToString();
                        Bank.ClientSecret = reader["ClientSecret"] == DBNull.Value ? "" : reader["ClientSecret"].ToString();
                        // Both flags are "1" or "0" strings, set by an upper-cased substring match
                        // on the bank name. A name matching neither gets "0" for both.
                        if (Bank.BankName.ToUpper().Contains("BANK OF CYPRUS"))
                            Bank.UserIDRequired = "1";
                        else
                            Bank.UserIDRequired = "0";
                        if (Bank.BankName.ToUpper().Contains("ASTRO"))
                            Bank.isAstro = "1";
                        else
                            Bank.isAstro = "0";
                        Bank.BIC = reader["BIC"] == DBNull.Value ? "" : reader["BIC"].ToString();
                        Bank.RedirectURL = reader["RedirectURL"] == DBNull.Value ? "" : reader["RedirectURL"].ToString();
                        Bank.ConsentURL = reader["ConsentURL"] == DBNull.Value ? "" : reader["ConsentURL"].ToString();
                        Bank.DateCreated = reader["DateCreated"] == DBNull.Value ? "" : reader["DateCreated"].ToString();

                        BankInfo.Add(Bank);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    Log("GetPSD2Bank", "DBConnection", "Closed", DateTime.Now);
                }
                Log("GetPSD2Bank", "END", "PSD2Bank: " + serializeToJSON(BankInfo[0]), DateTime.Now);
                return BankInfo[0];
            }
            catch (Exception e)
            {
                Log("GetPSD2Bank", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the ACTIVE API_Requests rows for one user whose date window includes now, plus
        /// every active row whose startDate is NULL. It returns an empty list when none match and
        /// null on any exception. client_id, client_secret, AccountNo and BankURI are not filled
        /// here, so a caller that needs them must set them itself.
        /// </summary>
        public List<APIRequest> GetActiveAPIRequest(string UserID)
        {
            APIRequest apiRequest = null;
            List<APIRequest> listActiveApirequest = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            AESEncDecryption aESEncDecryption = new AESEncDecryption();
            try
            {
                Log("GetActiveAPIRequest", "START", "No parameters available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                listActiveApirequest = new List<APIRequest>();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("GetActiveAPIRequest", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                // startDate and endDate are text. REPLACE turns slashes into dashes, and CONVERT
                // style 103 reads the result as day-month-year, so "05/03" at the start means day
                // 5 of month 3. A non-NULL startDate with a NULL endDate never passes, because
                // BETWEEN with NULL is not true.
                cmd.CommandText = "SELECT ID, UserID, BankID, BankUserID, RedirectURL, token_type, access_token, expires_in, consented_on, scope, startDate, endDate, subscriptionId, status, description, selectedAccounts, transactionHistory, balance, details, checkFundsAvailability, limit, currency, amount, DateCreated, refresh_token, refresh_token_expires_in " +
 "FROM API_Requests where UserID = @UserID " +
 "And(startDate is null or(getdate()  between  convert(date, REPLACE(startdate, '/', '-'), 103) and  convert(date, REPLACE(endDate, '/', '-'), 103))) And APIStatus = @APIStatus";
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@APIStatus", "ACTIVE");
                cmd.Parameters.AddWithValue("@UserID", UserID);
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        apiRequest = new APIRequest();
                        apiRequest.ID = reader["ID"] == DBNull.Value ? "" : reader["ID"].ToString();
                        apiRequest.UserID = reader["UserID"] == DBNull.Value ? "" : reader["UserID"].ToString();
                        apiRequest.BankID = reader["BankID"] == DBNull.Value ? "" : reader["BankID"].ToString();
                        apiRequest.BankUserID = reader["BankUserID"] == DBNull.Value ? "" : reader["BankUserID"].ToString();
                        apiRequest.token_type = reader["token_type"] == DBNull.Value ? "" : reader["token_type"].ToString();
                        apiRequest.RedirectURL = reader["RedirectURL"] == DBNull.Value ? "" : reader["RedirectURL"].ToString();
                        apiRequest.Access_Token = reader["Access_Token"] == DBNull.Value ? "" : reader["Access_Token"].ToString();
                        // expires_in comes back as the stored 17-digit text, or "" when NULL. The
                        // bank methods pass it to ParseExact, which throws on "" and makes them
                        // return "error".
                        apiRequest.expires_in = reader["expires_in"] == DBNull.Value ? "" : reader["expires_in"].ToString();
                        apiRequest.refresh_token = reader["refresh_token"] == DBNull.Value ? "" : reader["refresh_token"].ToString();
                        apiRequest.refresh_token_expires_in = reader["refresh_token_expires_in"] == DBNull.Value ? "" : reader["refresh_token_expires_in"].ToString();
                        apiRequest.consented_on = reader["consented_on"] == DBNull.Value ? "" : reader["consented_on"].ToString();
                        apiRequest.Scope = reader["Scope"] == DBNull.Value ? "" : reader["Scope"].ToString();
                        apiRequest.startDate = reader["startDate"] == DBNull.Value ? "" : reader["startDate"].ToString();
                        apiRequest.endDate = reader["endDate"] == DBNull.Value ? "" : reader["endDate"].ToString();
                        apiRequest.subscriptionId = reader["subscriptionId"] == DBNull.Value ? "" : reader["subscriptionId"].ToString();

                        listActiveApirequest.Add(apiRequest);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    Log("GetActiveAPIRequest", "DBConnection", "Closed", DateTime.Now);
                }
                Log("GetActiveAPIRequest", "END", "Active API request: " + listActiveApirequest.Count(), DateTime.Now);
                return listActiveApirequest;
            }
            catch (Exception e)
            {
                Log("GetActiveAPIRequest", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        public string serializeToJSON(object obj)
        {
            // JavaScriptSerializer enforces its MaxJsonLength limit, so serializing a very large
            // object, such as a long statement passed to the START log lines, throws.
            return JSONserializer.Serialize(obj);
        }
        public T deserializeJSON<T>(string str)
        {
            // Deserialize fills T's public members from matching JSON names and ignores unknown
            // ones. A body of a different shape usually gives an object with null members rather
            // than an exception, which is why callers get nulls such as ErrorDescription.
            T ret = JSONserializer.Deserialize<T>(str);
            return ret;
        }

        //getting configuration from DB
        public PSD2srv_Config getPSD2srvConfig()
        {
            PSD2srv_Config ret = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Log("getPSD2srvConfig", "START", "No Parameters are available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                // ret is created before the query, so an empty table returns a config object with
                // zero, false and MinValue fields rather than null. Null comes only from an
                // exception.
                ret = new PSD2srv_Config();
                // Only the newest row by id is read; older PSD2_SrvConfig rows have no effect.
                string sqlSelect = "select top 1 * from PSD2_SrvConfig order by id desc";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getPSD2srvConfig", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = sqlSelect;
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        ret.id = reader["id"] == DBNull.Value ? 0 : int.Parse(reader["id"].ToString());
                        ret.srv_MsTimeDelay = reader["srv_MsTimeDelay"] == DBNull.Value ? 0 : int.Parse(reader["srv_MsTimeDelay"].ToString());
                        // These two dates are 14-digit yyyyMMddHHmmss text, unlike the 17-digit
                        // stamps elsewhere. NULL or "" gives DateTime.MinValue, and any other
                        // length makes ParseExact throw, which turns the whole result into null.
                        ret.dateCreated = reader["dateCreated"] == DBNull.Value ? DateTime.MinValue : reader["dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(reader["dateCreated"].ToString(), "yyyyMMddHHmmss", null);
                        ret.dateTreated = reader["dateTreated"] == DBNull.Value ? DateTime.MinValue : reader["dateTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(reader["dateTreated"].ToString(), "yyyyMMddHHmmss", null);
                        // int.Parse requires a whole number of minutes in this column; a
                        // fractional value throws and the method returns null.
                        ret.srv_minutesToNotifyMaintenance = reader["srv_minutesToNotifyMaintenance"] == DBNull.Value ? 0 : int.Parse(reader["srv_minutesToNotifyMaintenance"].ToString());
                        ret.srv_autoSwitch = reader["srv_autoSwitch"] != DBNull.Value && bool.Parse(reader["srv_autoSwitch"].ToString());
                        // scheduledTime stays text and defaults to "00" when NULL.
                        ret.scheduledTime = reader["scheduledTime"] == DBNull.Value ? "00" : reader["scheduledTime"].ToString();
                        ret.ContactPhoneNumber = reader["ContactPhoneNumber"] == DBNull.Value ? "" : reader["ContactPhoneNumber"].ToString();
                        ret.MaxTranCount = reader["MaxTranCount"] == DBNull.Value ? 0 : int.Parse(reader["MaxTranCount"].ToString());
                        ret.TimeTranInterval = reader["TimeTranInterval"] == DBNull.Value ? 0 : int.Parse(reader["TimeTranInterval"].ToString());
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    Log("getPSD2srvConfig", "DBConnection", "Closed", DateTime.Now);
                }

                Log("getPSD2srvConfig", "END", "Returned Configuration : " + serializeToJSON(ret), DateTime.Now);

                return ret;
            }
            catch (Exception e)
            {
                Log("getPSD2srvConfig", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        //check if Whole Service is on or off
        private bool doContinueProcess(string status)
        {
            // Case and surrounding spaces are ignored, so " on " and "ON" both count. Any other
            // text, including "", stops processing.
            return status.Trim().ToUpper().Equals("ON");
        }
        /// <summary>
        /// Heartbeat and failover check for this service. It stamps this service's
        /// srv_dateProcessed, reads all PSD2_SrvDetails rows, and returns true when this service's
        /// status is ON or when it has just taken over from a stale service. With srv_autoSwitch
        /// on, a service that is ON but has not stamped within srv_minutesToNotifyMaintenance
        /// minutes can be switched OFF and this one ON, following the priority rules below. With it
        /// off, stale services are only logged. Exceptions are logged and the result gathered so
        /// far is returned.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            bool result = false;
            try
            {
                Log("checkSrvMaintenanceAndProcess", "START", "service name = " + srvName, DateTime.Now);
                //update Date Processed
                string updateDateStatus = updateService("srv_dateProcessed", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // updateService returns "True", "False" or "error", and lowercasing lets both
                // failure texts match. A failed stamp is only logged, and the check goes on.
                if (updateDateStatus.Trim().ToLower().Equals("error") || updateDateStatus.Trim().ToLower().Equals("false"))
                {
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update dateProcessed for " + srvName, DateTime.Now);
                }
                List<WindowsServiceDescription> servicesDetail = getPSD2ServicesDetails();
                if (servicesDetail != null && servicesDetail.Count != 0)
                {
                    foreach (WindowsServiceDescription service in servicesDetail)
                    {
                        // This match ignores case and surrounding spaces. The Find below uses
                        // exact equality, so the stored name and srvName must agree exactly for
                        // that lookup to succeed.
                        if (service.srv_name.Trim().ToLower().Equals(srvName.Trim().ToLower()))//same service
                        {
                            // Once result is true, whether from this match or from a switch, later
                            // rows cannot set it back to false.
                            if (!result)
                                result = doContinueProcess(service.srv_status);
                        }
                        if (srv_autoSwitch)//autoswitch on
                        {
                            // A service is stale when its last stamp plus the window is not later
                            // than now. With a 10-minute window, a stamp 10 or more minutes old
                            // qualifies. A missing or empty stamp reads as DateTime.MinValue and
                            // is stale under any non-negative window. Only services still marked
                            // ON trigger a switch.
                            if (service.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now && service.srv_status.Trim().ToUpper().Equals("ON"))
                            {
                                Predicate<WindowsServiceDescription> predicate = s => s.srv_name == srvName;
                                WindowsServiceDescription currService = servicesDetail.Find(predicate);
                                string updateSwitchStatus = "";
                                if (currService != null)
                                {
                                    // Priority 1 takes over as soon as any service that is still
                                    // ON is stale.
                                    if (currService.priority == 1)//activate this service
                                    {
                                        Log("checkSrvMaintenanceAndProcess", "ixriRio_PSD2srv SERVICES STATUS BEFORE SWITCH", serializeToJSON(servicesDetail), DateTime.Now);
                                        // One batch sets this service's srv_status to ON and the
                                        // stale service's to OFF. See updateService for how the
                                        // two statements run.
                                        updateSwitchStatus = updateService("srv_status", "ON", service.srv_name);
                                        if (updateSwitchStatus.Trim().ToLower().Equals("error") || updateSwitchStatus.Trim().ToLower().Equals("false"))
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Sevice : " + service.srv_name, DateTime.Now);
                                        }
                                        // result becomes true even if the update reported False or
                                        // error, so this cycle still processes.
                                        result = true;
                                    }
                                    else if (currService.priority == 0)//priority should be higher than 0
                                    {
                                        Log("checkSrvMaintenanceAndProcess", "ERROR", "Invalid Priority 0 for current service srvname = " + srvName, DateTime.Now);
                                    }
                                    else/*!=1 && !=0*/
                                    {
                                        // For priority p above 1, this service takes over only if
                                        // the services holding priorities 1 to p-1 are stale. With
                                        // p = 3: if priorities 1 and 2 are both stale, the flag
                                        // ends true and the switch happens. If 1 is stale but 2 is
                                        // fresh, it ends false. If 1 is fresh, the loop breaks at
                                        // once with false. A missing priority only logs a warning
                                        // and leaves the flag as the previous step set it, so if
                                        // all of them are missing it stays false.
                                        bool checkIfRequiredPriorityServicesDeadOrOff = false;
                                        Predicate<WindowsServiceDescription> predicate1 = null;
                                        WindowsServiceDescription tempServ = null;

                                        for (int i = 1; i < currService.priority; i++)//check if services with priority less than current priority are still running; if one is, leave it active
                                        {
                                            // The lambda captures i, and Find runs it immediately,
                                            // so each search uses the priority of the current
                                            // pass.
                                            predicate1 = s => s.priority == i;
                                            tempServ = servicesDetail.Find(predicate1);
                                            // If two services share a priority, Find returns the
                                            // first one in list order, and only that one is
                                            // checked.
                                            if (tempServ != null)
                                            {
                                                if (tempServ.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)//if strictly less than priority-1 is off, continue with this service
                                                {
                                                    checkIfRequiredPriorityServicesDeadOrOff = true;
                                                }
                                                else //a service with lower priority is still running, exit the loop
                                                {
                                                    checkIfRequiredPriorityServicesDeadOrOff = false;
                                                    break;
                                                }
                                            }
                                            else//a priority was not found, log it
                                            {
                                                Log("checkSrvMaintenanceAndProcess", "WARNING", "Invalid Priority Sequence - No services with priority between 1 and " + (currService.priority - 1) + " were found and current service priority is not 1 - Current service will be turned ON", DateTime.Now);
                                            }
                                        }
                                        if (checkIfRequiredPriorityServicesDeadOrOff)
                                        {
                                            updateSwitchStatus = updateService("srv_status", "ON", service.srv_name);
                                            if (updateSwitchStatus.Trim().ToLower().Equals("error") || updateSwitchStatus.Trim().ToLower().Equals("false"))
                                            {
                                                Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Service : " + service.srv_name, DateTime.Now);
                                            }
                                            result = true;
                                        }
                                    }
                                    // After a switch reported "True", the rows are read again only
                                    // to log the new state, and result is unaffected.
                                    // updateService reports "True" when either of its two
                                    // statements changed a row.
                                    if (updateSwitchStatus.Trim().ToLower().Equals("true"))
                                    {
                                        List<WindowsServiceDescription> servicesDetail1 = getPSD2ServicesDetails();
                                        Log("checkSrvMaintenanceAndProcess", "ixriRio_PSD2srv SERVICES STATUS AFTER SWITCH", servicesDetail1 == null ? "getPSD2ServicesDetailsReturned NULL" : serializeToJSON(servicesDetail1), DateTime.Now);
                                    }
                                }
                                else
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt find current service with srvname = " + srvName, DateTime.Now);
                                }
                            }
                        }
                        else//autoSwitch is off 
                        {
                            // With autoswitch off, every stale service, whatever its status, gets
                            // an ERROR row giving its idle time in days, hours and minutes.
                            // Nothing is changed in the table.
                            if (service.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)
                            {
                                Log("checkSrvMaintenanceAndProcess", "ERROR", "AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (DateTime.Now - service.srv_dateProcessed).Days + " Days " + (DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - service.srv_dateProcessed).Minutes + " Minutes. Service " + service.srv_name + " status is currently " + service.srv_status, DateTime.Now);
                            }
                        }
                    }
                }
                else
                {
                    // A null or empty list leaves result false, so the service does not process
                    // this cycle.
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Process will not run : services list nullOrEmpty", DateTime.Now);
                }
                Log("checkSrvMaintenanceAndProcess", "END", "Is Service On = " + result, DateTime.Now);
                return result;
            }

            catch (Exception e)
            {
                Log("checkSrvMaintenanceAndProcess", "ERROR", "Is Service On = " + result + " - Exception message : " + e.Message, DateTime.Now);
                return result;
            }
            finally
            {

            }
        }
        //update srv_status , srv_dateProcessed
        private string updateService(string field, string value, string downSrvName = "")
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("updateService", "START", "Parameters : field = " + field + ", value = " + value + ", srvName = " + srvName + (downSrvName.Equals("") ? "" : ", downSrvName  = " + downSrvName), DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateService", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                // A column name cannot be a SQL parameter, so field is wrapped in square brackets
                // with any ] doubled: a name a]b becomes [a]]b]. The value and the service names
                // stay parameters.
                string quotedField = "[" + field.Replace("]", "]]") + "]";
                // With no downSrvName, only this service's row changes. With one, the same command
                // also sets that service's srv_status to OFF.
                if (downSrvName.Equals(""))
                {
                    string sqlInsert = "update PSD2_SrvDetails set " + quotedField + " =@value where srv_name=@srvName";
                    cmd.CommandText = sqlInsert;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                }
                else//switchin case update service status with OFF
                {
                    string sqlInsert = "update PSD2_SrvDetails set " + quotedField + " =@value where srv_name=@srvName\r\n" +
 "                              update PSD2_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    cmd.CommandText = sqlInsert;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@OFF", "OFF");
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                    cmd.Parameters.AddWithValue("@downSrvName", downSrvName);
                }
                // For the two-statement batch, ExecuteNonQuery returns the rows changed by both
                // together. 1 + 1 gives 2 and 1 + 0 still gives 1, so "True" means at least one of
                // the two updates matched, not both.
                int i = cmd.ExecuteNonQuery();
                conn.Close();
                string status = (i >= 1).ToString();
                if (isTrace)
                {
                    Log("updateService", "DBConnection", "Closed", DateTime.Now);
                }

                Log("updateService", "END", "Update Status : " + status, DateTime.Now);
                // Returns bool text, "True" or "False", or "error" from the catch. Callers
                // lowercase it before comparing.
                return status;
            }
            catch (Exception e)
            {
                Log("updateService", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        
        /// <summary>
        /// Reads every PSD2_SrvDetails row into WindowsServiceDescription objects. It returns an
        /// empty list for an empty table and null on any exception, and
        /// checkSrvMaintenanceAndProcess treats both as a reason not to run.
        /// </summary>
        private List<WindowsServiceDescription> getPSD2ServicesDetails()
        {
            List<WindowsServiceDescription> ret = null;
            WindowsServiceDescription service = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Log("getPSD2ServicesDetails", "START", "No Parameters are available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                ret = new List<WindowsServiceDescription>();
                string sqlSelect = "select * from PSD2_SrvDetails ";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getPSD2ServicesDetails", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = sqlSelect;
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        service = new WindowsServiceDescription();
                        service.id = reader["id"] == DBNull.Value ? 0 : int.Parse(reader["id"].ToString());
                        service.srv_dateCreated = reader["srv_dateCreated"] == DBNull.Value ? DateTime.MinValue : reader["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(reader["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        // srv_dateProcessed uses the same 17-digit format that
                        // checkSrvMaintenanceAndProcess writes through updateService. NULL or ""
                        // becomes MinValue, and any other format makes ParseExact throw, so the
                        // whole read returns null.
                        service.srv_dateProcessed = reader["srv_dateProcessed"] == DBNull.Value ? DateTime.MinValue : reader["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(reader["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null);
                        service.srv_name = reader["srv_name"] == DBNull.Value ? "" : reader["srv_name"].ToString();
                        service.srv_status = reader["srv_status"] == DBNull.Value ? "" : reader["srv_status"].ToString();
                        service.srv_TreatedBy = reader["srv_TreatedBy"] == DBNull.Value ? 0 : int.Parse(reader["srv_TreatedBy"].ToString());
                        // A NULL priority becomes 0, which checkSrvMaintenanceAndProcess logs as
                        // invalid when it belongs to this service.
                        service.priority = reader["priority"] == DBNull.Value ? 0 : int.Parse(reader["priority"].ToString());
                        ret.Add(service);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    Log("getPSD2ServicesDetails", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getPSD2ServicesDetails", "END", "Returned services : " + serializeToJSON(ret), DateTime.Now);
                return ret;
            }
            catch (Exception e)
            {
                Log("getPSD2ServicesDetails", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Marks one API_Requests row Expired, matching both ID and UserID. It returns "True" only
        /// when exactly one row changed and "False" otherwise. It returns "error" on any exception,
        /// including an ID that int.Parse rejects, such as "" or "12a".
        /// </summary>
        public string updateAPIRequestStatus(string ID,string UserID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("updateAPIRequestStatus", "START", "Parameters : ID = " + ID + ", UserID = " + UserID , DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                string sqlInsert = "";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("updateAPIRequestStatus", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                
                sqlInsert = "Update API_Requests set APIStatus=@APIStatus where ID=@ID and UserID=@UserID ";
                cmd.CommandText = sqlInsert;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@APIStatus", "Expired");
                cmd.Parameters.AddWithValue("@ID", int.Parse(ID));
                cmd.Parameters.AddWithValue("@UserID", UserID);
                int i = cmd.ExecuteNonQuery();
                conn.Close();
                string status = (i == 1).ToString();
                if (isTrace)
                {
                    Log("updateAPIRequestStatus", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateAPIRequestStatus", "END", "Rows Affected : " + i.ToString(), DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                Log("updateAPIRequestStatus", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns this service's isProduction flag as text: "True" or "False" from the column, ""
        /// when there is no row or the value is NULL, and "error" on any exception. If several rows
        /// share srvName, the last one read wins.
        /// </summary>
        public string isServiceOnProduction()
        {
            string ret = "";
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Log("isServiceOnProduction", "START", "No Parameters are available", DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();

                string sqlSelect = "select * from PSD2_SrvDetails where srv_name=@srvName ";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("isServiceOnProduction", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = sqlSelect;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@srvName", srvName);
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        ret = reader["isProduction"] == DBNull.Value ? "" : bool.Parse(reader["isProduction"].ToString()).ToString();
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    Log("isServiceOnProduction", "DBConnection", "Closed", DateTime.Now);
                }

                Log("isServiceOnProduction", "END", "Returned isServiceOnProduction : " + ret, DateTime.Now);

                return ret;
            }
            catch (Exception e)
            {
                Log("isServiceOnProduction", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the Utilities rows whose isProduction matches the current field, so the result
        /// depends on setServiceUtilities having run first. It returns an empty list when nothing
        /// matches and null on an exception.
        /// </summary>
        public List<Utility> getAppUtilities()
        {
            List<Utility> ret = null;
            Utility utility = null;
            SqlCommand cmd = null;
            SqlConnection conn = null;
            SqlDataReader reader = null;
            try
            {
                Log("getAppUtilities", "START", "No Parameters are available", DateTime.Now);

                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                ret = new List<Utility>();
                string sqlSelect = "select * from Utilities where isProduction=@isProduction";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("getAppUtilities", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                cmd.CommandText = sqlSelect;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@isProduction", isProduction);
                reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        utility = new Utility();
                        utility.id = reader["id"] == DBNull.Value ? 0 : int.Parse(reader["id"].ToString());
                        utility.utilityKey = reader["utilityKey"] == DBNull.Value ? "" : reader["utilityKey"].ToString();
                        utility.utilityValue = reader["utilityValue"] == DBNull.Value ? "" : reader["utilityValue"].ToString();
                        utility.isProduction = reader["isProduction"] != DBNull.Value && bool.Parse(reader["isProduction"].ToString());
                        ret.Add(utility);
                    }
                }
                conn.Close();
                if (isTrace)
                {
                    Log("getAppUtilities", "DBConnection", "Closed", DateTime.Now);
                }
                Log("getAppUtilities", "END", "Returned Utilities : " + serializeToJSON(ret), DateTime.Now);
                return ret;
            }
            catch (Exception e)
            {
                Log("getAppUtilities", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Fetches account details for APITokenDetails.AccountNo and stores the balance through
        /// UpdateAstroAccountsToDB, or reacts to error answers by changing account status. It
        /// returns a message string rather than throwing. "error" means an exception reached the
        /// outer catch, for instance an expires_in that is not a 17-digit timestamp.
        /// </summary>
        public string getASTROAccounts(APIRequest APITokenDetails,APIRequest APITokenGenerated)
        {
            string ret = "Get Accounts Not Completed";
            try
            {
                Log("getAccounts", "START", "APIRequest For UserID : " + APITokenDetails.UserID, DateTime.Now);
                APIRequest token = new APIRequest();
                AESEncDecryption aESEncDecryption = new AESEncDecryption();
                // The stored token is used while its expiry is later than now. Otherwise the
                // caller's APITokenGenerated is used as it is, and a null there ends in "Token is
                // null". An empty expires_in, which GetActiveAPIRequest gives for NULL, makes
                // ParseExact throw and the method return "error".
                if (DateTime.ParseExact(APITokenDetails.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                {
                    token = APITokenGenerated;
                }
                else
                 token = APITokenDetails;
                if (token != null)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    // The request carries a bearer token and the client id header. A GET sends no
                    // body, so the content type is only recorded in the logged row.
                    headers.Add("Authorization", "Bearer " + token.Access_Token);
                    headers.Add("X-IBM-Client-Id", isProduction ? PSD2_ASTRO_client_id : PSD2_ASTRO_client_id);
                    RestAPIRequest api = new RestAPIRequest()
                    {
                        contentType = JSONContent,
                        methodType = "GET",
                        requireAuthorization = true,
                        URL = isProduction ? PSD2_ASTRO_GetAccountDetails : PSD2_ASTRO_GetAccountDetails,
                        headers = headers,
                        body = "",
                    };
                    api.BankURI = isProduction ? PSD2_ASTRO_BankApiURL : PSD2_ASTRO_BankApiURL;
                    // String.Replace is case-sensitive, so the configured path must contain this
                    // token spelled exactly ACCOUNTNOVar. The history path uses ACCOUNTNOVAR.
                    api.URL = api.URL.Replace("ACCOUNTNOVar", APITokenDetails.AccountNo);
                    bool tryAgain = true;
                    int counter = 0;
                    APITokenDetails.FunctionName = "ASTRO_GetAccountDetails";
                    // Makes up to five calls. It retries when the body contains "Unknown Error" in
                    // exactly that case, or when a 500 answer parses to a code from 2100 to 2900
                    // in steps of 100 with the description "Unknown Error" in any case. Example: a
                    // 500 with ErrorCode "2200" on the first call sets tryAgain, so the loop calls
                    // again. On the fifth call counter is 5, both tests fail, and the loop ends.
                    while (tryAgain)
                    {
                        callWebService(ref api, APITokenDetails);
                        counter++;
                        tryAgain = api.response.Contains("Unknown Error") && counter < 5;
                        if (api.httpStatus.ToString() == "InternalServerError")
                        {
                            // A 500 body that is not valid JSON makes Deserialize throw. This runs
                            // outside the inner try, so the outer catch returns "error".
                            AstroErroInfo astroErroInfo = deserializeJSON<AstroErroInfo>(api.response);
                            if ((astroErroInfo.ErrorCode == "2100" || astroErroInfo.ErrorCode == "2200" || astroErroInfo.ErrorCode == "2300" || astroErroInfo.ErrorCode == "2400" || astroErroInfo.ErrorCode == "2500" || astroErroInfo.ErrorCode == "2600" || astroErroInfo.ErrorCode == "2700" || astroErroInfo.ErrorCode == "2800" || astroErroInfo.ErrorCode == "2900") && astroErroInfo.ErrorDescription.ToUpper() == "UNKNOWN ERROR" && counter < 5)//if "ErrorCode": "2200","ErrorDescription": "Unknown Error",
                            {
                                tryAgain = true;
                            }
                        }
                    }
                    if (isTrace)
                    {
                        Log("getAccounts", "Api Call", "Nbr Of Trials : " + counter + "- final Response = " + api.response, DateTime.Now);
                    }
                    try
                    {
                        // The branches are tried in order and only the first match runs. A non-200
                        // answer that matches none of them leaves ret at "Get Accounts Not
                        // Completed".
                        if (api.httpStatus.ToString() == "200")
                        {
                            AstroAccounts acctlst = deserializeJSON<AstroAccounts>(api.response);
                            if (acctlst == null)
                            {
                                ret = "Get Astro Accounts Empty response";
                                if (isTrace)
                                {
                                    Log("getAccounts", "Api Call", "Empty Response", DateTime.Now);
                                }
                            }
                            else
                            {
                                ret = "Get Astro Accounts success response";
                                // The "True", "False" or "error" result only reaches the trace
                                // log; the returned message stays the success text.
                                string status = UpdateAstroAccountsToDB(acctlst, APITokenDetails.UserID, APITokenDetails.BankID);
                                if (status.ToUpper() == "FALSE")
                                {
                                }
                                if (isTrace)
                                {
                                    Log("getAccounts", "PushPayment", "Status : " + status, DateTime.Now);
                                }
                            }
                        }
                        else if (api.response.Contains("500"))//unknown error GET AccountDetails return 'Unknown Error'
                        {
                            AstroErroInfo astroErroInfo = deserializeJSON<AstroErroInfo>(api.response);
                            if ((astroErroInfo.ErrorCode == "2100" || astroErroInfo.ErrorCode == "2200" || astroErroInfo.ErrorCode == "2300" || astroErroInfo.ErrorCode == "2400" || astroErroInfo.ErrorCode == "2500" || astroErroInfo.ErrorCode == "2600" || astroErroInfo.ErrorCode == "2700" || astroErroInfo.ErrorCode == "2800" || astroErroInfo.ErrorCode == "2900") && astroErroInfo.ErrorDescription.ToUpper() == "UNKNOWN ERROR")//if "ErrorCode": "2200","ErrorDescription": "Unknown Error",
                            {
                                ret = "A bank error has occured try again later";
                            }
                        }
                        else if (api.response.ToUpper().Contains("STATUS NOT ACTIVE"))
                        {
                            ret = "Session expired. Click to renew it.";
                            // The EXPIRED status makes UpdateAccountsStatusToDB drop its AccountID
                            // filter, so every account this user holds at this bank becomes
                            // Expired.
                            string AccountStatus = UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Expired");

                            Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + AccountStatus + ", AccountID : " + APITokenDetails.AccountID, DateTime.Now);
                        }
                        else if (api.response.ToUpper().Contains("NO CONSENT"))
                        {
                            AstroErroInfo astroErroInfo = deserializeJSON<AstroErroInfo>(api.response);
                            // Only error code 2402 counts as revoked consent here. The account
                            // then gets status Consent and its AvailableBalance is cleared. Other
                            // codes in a "no consent" body change nothing.
                            if (astroErroInfo.ErrorCode == "2402")
                            {
                                ret = "Consent for this account was revoked. Click to renew it.";
                                string AccountStatus = UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Consent");
                                if (AccountStatus.ToUpper() == "FALSE")
                                {
                                }
                                Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to CONSENT Updated :  " + AccountStatus + ", AccountID : " + APITokenDetails.AccountID, DateTime.Now);
                            }
                        }
                    }
                    catch (Exception Ex)
                    {
                        // Any exception while parsing or updating lands here and replaces the
                        // message. The END log line below records this text.
                        ret = "Error in getAccounts - Response Not Parsable";
                    }
                }
                else
                {
                    ret = "Token is null";
                }
                Log("getAccounts", "END", "Returned : " + ret, DateTime.Now);

                return ret;
            }
            catch (Exception e)
            {
                Log("getAccounts", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }
        }
        /// <summary>
        /// Fetches up to TimeTranInterval months of transactions for APITokenDetails.AccountNo,
        /// stores new ones through PushAstroAccountsHistoryToDB and sets HistoryConsent true. On
        /// error answers it records expiry or revoked consent instead. It returns a message string
        /// that is never null or empty.
        /// </summary>
        public string getASTROAccountsHistory(APIRequest APITokenDetails, APIRequest APITokenGenerated)
        {
            string ret = "Get AccountsHistory Not Completed";
            try
            {
                Log("getASTROAccountsHistory", "START", "APIRequest For UserID : " + APITokenDetails.UserID, DateTime.Now);
                APIRequest token = new APIRequest();
                AESEncDecryption aESEncDecryption = new AESEncDecryption();
                // Token order: the stored token if still valid, else APITokenGenerated if still
                // valid, else a fresh one from GetAccessTokenFromRefreshToken, which also rewrites
                // the stored row. APITokenGenerated must not be null once the stored token has
                // expired, because its expires_in is read directly; a null there ends in "error".
                if (DateTime.ParseExact(APITokenDetails.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                {
                    if (DateTime.ParseExact(APITokenGenerated.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                       token = GetAccessTokenFromRefreshToken(APITokenDetails);
                    else 
                        token = APITokenGenerated;
                }       
                else
                    token = APITokenDetails;
                if (token != null)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("Authorization", "Bearer " + token.Access_Token);
                    headers.Add("X-IBM-Client-Id", isProduction ? PSD2_ASTRO_client_id : PSD2_ASTRO_client_id);
                    RestAPIRequest api = new RestAPIRequest()
                    {
                        contentType = JSONContent,
                        methodType = "GET",
                        requireAuthorization = true,
                        URL = isProduction ? PSD2_ASTRO_GetAccountsTransactions : PSD2_ASTRO_GetAccountsTransactions,
                        headers = headers,
                        body = "",
                    };
                    // The range runs from TimeTranInterval months ago to today as day/month/year
                    // text. In these format strings, "/" is the current culture's date separator.
                    string startDateVar = DateTime.Now.AddMonths(-TimeTranInterval).ToString("dd/MM/yyyy");
                    string endDateVar = DateTime.Now.ToString("dd/MM/yyyy");
                    api.BankURI = isProduction ? PSD2_ASTRO_BankApiURL : PSD2_ASTRO_BankApiURL;
                    // Three case-sensitive upper-case tokens in the configured path are replaced:
                    // ACCOUNTNOVAR, STARTDATEVAR and ENDDATEVAR.
                    api.URL = api.URL.Replace("ACCOUNTNOVAR", APITokenDetails.AccountNo).Replace("STARTDATEVAR", startDateVar).Replace("ENDDATEVAR", endDateVar);
                    bool tryAgain = true;
                    int counter = 0;
                    APITokenDetails.FunctionName = "ASTRO_GetAccountsTransactions";
                    // Same five-call retry rule as getASTROAccounts.
                    while (tryAgain)
                    {
                        callWebService(ref api, APITokenDetails);
                        counter++;
                        tryAgain = api.response.Contains("Unknown Error") && counter < 5;
                        if (api.httpStatus.ToString() == "InternalServerError")
                        {
                            AstroErroInfo astroErroInfo = deserializeJSON<AstroErroInfo>(api.response);
                            if ((astroErroInfo.ErrorCode == "2100" || astroErroInfo.ErrorCode == "2200" || astroErroInfo.ErrorCode == "2300" || astroErroInfo.ErrorCode == "2400" || astroErroInfo.ErrorCode == "2500" || astroErroInfo.ErrorCode == "2600" || astroErroInfo.ErrorCode == "2700" || astroErroInfo.ErrorCode == "2800" || astroErroInfo.ErrorCode == "2900") && astroErroInfo.ErrorDescription.ToUpper() == "UNKNOWN ERROR" && counter < 5)//if "ErrorCode": "2200","ErrorDescription": "Unknown Error",
                            {
                                tryAgain = true;
                            }
                        }
                    }
                    if (isTrace)
                    {
                        Log("getASTROAccountsHistory", "Api Call", "Nbr Of Trials : " + counter + "- final Response = " + api.response, DateTime.Now);
                    }
                    try
                    {
                        if (api.httpStatus.ToString() == "200")
                        {
                            // The 200 body is parsed as a bare JSON array of transactions.
                            var res = deserializeJSON<List<AstroAccountsHistory>>(api.response);
                            if (res == null)
                            {
                                ret = "Get Astro Accounts History Empty response";
                                if (isTrace)
                                {
                                    Log("getASTROAccountsHistory", "Api Call", "Empty Response", DateTime.Now);
                                }
                            }
                            else
                            {
                                ret = "Get Astro Accounts History success response";
                                string status = PushAstroAccountsHistoryToDB(res, APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID);
                                // HistoryConsent is set true after any parsed 200 body, even when
                                // the list is empty or the insert reported False or error.
                                string UpdateAccountsHistConsentStatus = UpdateAccountsHistConsent(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, true);
                                if (isTrace)
                                {
                                    Log("getASTROAccountsHistory", "UpdateTranHistoryStatus", "Status : " + status, DateTime.Now);
                                }
                            }
                        }
                        else if (api.response.Contains("500"))
                        {
                            AstroErroInfo astroErroInfo = deserializeJSON<AstroErroInfo>(api.response);
                            if ((astroErroInfo.ErrorCode == "2100" || astroErroInfo.ErrorCode == "2200" || astroErroInfo.ErrorCode == "2300" || astroErroInfo.ErrorCode == "2400" || astroErroInfo.ErrorCode == "2500" || astroErroInfo.ErrorCode == "2600" || astroErroInfo.ErrorCode == "2700" || astroErroInfo.ErrorCode == "2800" || astroErroInfo.ErrorCode == "2900") && astroErroInfo.ErrorDescription.ToUpper() == "UNKNOWN ERROR")//if "ErrorCode": "2200","ErrorDescription": "Unknown Error",
                            {
                                ret = "A bank error has occured try again later";
                            }
                        }
                        else if (api.response.ToUpper().Contains("STATUS NOT ACTIVE"))
                        {
                            ret = "Session expired. Click to renew it.";
                            string AccountStatus = UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Expired");
                        }
                        else if (api.response.ToUpper().Contains("NO CONSENT"))
                        {
                            AstroErroInfo astroErroInfo = deserializeJSON<AstroErroInfo>(api.response);
                            // Here the revoked-consent code is 2303, where the account-details
                            // call checks 2402. It clears HistoryConsent rather than changing the
                            // account status.
                            if (astroErroInfo.ErrorCode == "2303")
                            {
                                ret = "Consent for this account was revoked. Click to renew it.";
                                string ConsentStatus = UpdateAccountsHistConsent(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, false);
                                if (ConsentStatus.ToUpper() == "FALSE")
                                {
                                }

                            }
                        }
                        else
                        {
                            // Any other non-200 answer returns the bank's ErrorDescription. If the
                            // body parses but has no description, ret becomes null and the final
                            // return uses the not-completed text instead.
                            AstroErroInfo astroErroInfo = deserializeJSON<AstroErroInfo>(api.response);
                            ret = astroErroInfo.ErrorDescription;
                        }
                    }
                    catch (Exception Ex)
                    {
                        ret = "Error in getting AccountsHistory - Response Not Parsable";
                    }
                }
                else
                {
                    ret = "Token is null";
                }
                Log("getASTROAccountsHistory", "END", "Returned : " + ret, DateTime.Now);
                return string.IsNullOrEmpty(ret) ? "Get Astro AccountsHistory Not Completed" : ret;
            }
            catch (Exception e)
            {
                Log("getASTROAccountsHistory", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }
        }
        /// <summary>
        /// Reads available balances and updates them through UpdateBOCAccountsToDB, or reacts to
        /// empty, expired or unsubscribed answers. The stored token is used while it is valid.
        /// After expiry, APITokenGenerated is used when given; otherwise the stored token is sent
        /// as it is. It returns a message string, or "error" when an exception reaches the outer
        /// catch.
        /// </summary>
        public string getBOCAccounts(APIRequest APITokenDetails,APIRequest APITokenGenerated)
        {
            string ret = "Get BOC Accounts Not Completed";
            try
            {
                Log("getBOCAccounts", "START", "APIRequest For UserID : " + APITokenDetails.UserID, DateTime.Now);
                APIRequest token = new APIRequest();
                AESEncDecryption aESEncDecryption = new AESEncDecryption();
                if (DateTime.ParseExact(APITokenDetails.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                {
                    if (APITokenGenerated != null)
                        token = APITokenGenerated;
                    else
                        token = APITokenDetails;
                }
                 else
                        token = APITokenDetails;

                if (token != null)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("Authorization", "Bearer " + token.Access_Token);
                    // The subscription id and the bank-side user id come from the stored request,
                    // and tppId and journeyId from the utilities. timeStamp is DateTime.Now in the
                    // current culture's default text form.
                    headers.Add("subscriptionId", APITokenDetails.subscriptionId);
                    headers.Add("tppId", PSD2_BOC_tppId);
                    headers.Add("originUserId", APITokenDetails.BankUserID);
                    headers.Add("timeStamp", DateTime.Now.ToString());
                    headers.Add("journeyId", PSD2_BOC_journeyId);
                    RestAPIRequest api = new RestAPIRequest()
                    {
                        contentType = JSONContent,
                        methodType = "GET",
                        requireAuthorization = true,
                        URL = isProduction ? PSD2_BOC_GetAvlBalance : PSD2_BOC_GetAvlBalance,
                        headers = headers,
                        body = "",
                    };
                    api.BankURI = isProduction ? PSD2_BOC_BankApiURL : PSD2_BOC_BankApiURL;
                    // The path may hold ACCOUNTNOVAR, CLIENTIDVAR and CLIENTSECRETVAR, filled from
                    // AccountID, client_id and client_secret. Replace removes a token whose value
                    // is null.
                    api.URL = api.URL.Replace("ACCOUNTNOVAR", APITokenDetails.AccountID).Replace("CLIENTIDVAR", APITokenDetails.client_id).Replace("CLIENTSECRETVAR", APITokenDetails.client_secret);
                    bool tryAgain = true;
                    int counter = 0;
                    APITokenDetails.FunctionName = "BOC_GetAvlBalance";
                    // Only "Unknown Error" in the body triggers a retry here, up to five calls.
                    while (tryAgain)
                    {
                        callWebService(ref api, APITokenDetails);
                        counter++;
                        tryAgain = api.response.Contains("Unknown Error") && counter < 5;
                    }
                    if (isTrace)
                    {
                        Log("getBOCAccounts", "Api Call", "Nbr Of Trials : " + counter + "- final Response = " + api.response, DateTime.Now);
                    }
                    try
                    {
                        if (api.httpStatus.ToString() == "200")
                        {
                            List<BOCAccounts> acctlst = deserializeJSON<List<BOCAccounts>>(api.response);
                            // An empty or null list is treated as lost access: every account of
                            // this user at this bank is marked Expired.
                            if (acctlst == null || acctlst.Count() == 0)
                            {
                                ret = "Get BOC Accounts Empty response";
                                if (isTrace)
                                {
                                    Log("getBOCAccounts", "Api Call", "Empty Response", DateTime.Now);
                                }
                                //update access token to inactive
                                string AccountStatus = UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Expired");
                                Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + AccountStatus + ", AccountID : " + APITokenDetails.AccountID, DateTime.Now);
                            }
                            else
                            {
                                ret = "Get BOC Accounts success response";
                                string status = UpdateBOCAccountsToDB(acctlst, APITokenDetails.UserID, APITokenDetails.BankID);
                                if (isTrace)
                                {
                                    Log("getBOCAccounts", "PushPayment", "Status : UpdateStatus" , DateTime.Now);
                                }
                            }
                        }
                        else if (api.httpStatus.ToString().ToUpper() == "UNAUTHORIZED" && api.response.ToUpper().Contains("THIS SERVER COULD NOT VERIFY THAT YOU ARE AUTHORIZED TO ACCESS THE URL"))
                        {
                            // A 401 with this text only changes the message; no status is written.
                            ret = "AccessToken expired.";
                        }
                        else if (api.response.ToUpper().Contains("STATUS NOT ACTIVE"))
                        {
                            ret = "Session expired. Click to renew it.";

                            string AccountStatus = UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Expired");
                            Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + AccountStatus + ", AccountID : " + APITokenDetails.AccountID, DateTime.Now);
                        }
                        else if(api.httpDescription.ToUpper().ToString()== "STATUS ACTIVE BUT SUBSCRIPTION NOT AVAILABLE")
                        {
                            ret = "Consent for this account was revoked. Click to renew it";
                            string AccountStatus = UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Consent");

                            Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to CONSENT Updated :  " + AccountStatus + ", AccountID : " + APITokenDetails.AccountID, DateTime.Now);
                        }
                    }
                    catch (Exception Ex)
                    {
                        ret = "Error in getBOCAccounts - Response Not Parsable";
                    }
                }
                else
                {
                    ret = "Token is null";
                }
                Log("getBOCAccounts", "END", "Returned : " + ret, DateTime.Now);
                return ret;
            }
            catch (Exception e)
            {
                Log("getBOCAccounts", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }
        }

        /// <summary>
        /// Lists the user's accounts from the base address in APITokenDetails.BankURI, using the
        /// stored token without any expiry check, and updates the balances. A null APITokenDetails
        /// throws in the first log line and returns "error". Each failure branch except a parse
        /// error expires the API_Requests row through updateAPIRequestStatus, all of the user's
        /// accounts at this bank, or both.
        /// </summary>
        public string getHellenicAccounts(APIRequest APITokenDetails)
        {
            string ret = "Get Hellenic Accounts Not Completed";
            try
            {
                Log("getHellenicAccounts", "START", "APIRequest For UserID : " + APITokenDetails.UserID, DateTime.Now);
                AESEncDecryption aESEncDecryption = new AESEncDecryption();
                if (APITokenDetails != null)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("Authorization", "Bearer " + APITokenDetails.Access_Token);
                    headers.Add("x-client-id", APITokenDetails.client_id);
                    RestAPIRequest api = new RestAPIRequest()
                    {
                        contentType = JSONContent,
                        methodType = "GET",
                        requireAuthorization = true,
                        URL = isProduction ? PSD2_Hellenic_GetAccounts : PSD2_Hellenic_GetAccounts,
                        headers = headers,
                        body = "",
                    };
                    api.BankURI = APITokenDetails.BankURI;
                    bool tryAgain = true;
                    int counter = 0;
                    APITokenDetails.FunctionName = "Hellenic_GetAccounts";
                    while (tryAgain)
                    {
                        callWebService(ref api, APITokenDetails);
                        counter++;
                        tryAgain = api.response.Contains("Unknown Error") && counter < 5;
                    }
                    if (isTrace)
                    {
                        Log("getHellenicAccounts", "Api Call", "Nbr Of Trials : " + counter + "- final Response = " + api.response, DateTime.Now);
                    }
                    try
                    {
                        if (api.httpStatus.ToString() == "200")
                        {
                            HellenicAccountsLst acctlst = deserializeJSON<HellenicAccountsLst>(api.response);
                            // A null payload or accounts list throws here, and the inner catch
                            // reports it as not parsable. Zero accounts marks all the user's
                            // accounts at this bank Expired.
                            if (acctlst == null || acctlst.payload.accounts.Count() == 0)
                            {
                                ret = "Get Hellenic Accounts Empty response";
                                if (isTrace)
                                {
                                    Log("getHellenicAccounts", "Api Call", "Empty Response", DateTime.Now);
                                }
                                //update access token to inactive
                                string AccountStatus = UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Expired");
                                Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + AccountStatus + ", AccountID : " + APITokenDetails.AccountID, DateTime.Now);

                            }
                            else
                            {
                                ret = "Get Hellenic Accounts success response";
                                if (acctlst.payload.accounts.Count() == 0)
                                {
                                    if (isTrace)
                                        Log("getHellenicAccounts", "Warning", "accounts count : 0", DateTime.Now);
                                }
                                else
                                {
                                    // Rows are matched by accountNumber, and only accounts with a
                                    // non-empty iban are written.
                                    string status = UpdateHellenicCAccountsToDB(acctlst, APITokenDetails.UserID, APITokenDetails.BankID);
                                    if (isTrace)
                                    {
                                        Log("getHellenicAccounts", "PushPayment", "Status : UpdateStatus", DateTime.Now);
                                    }
                                }
                            }
                        }
                        else if (api.httpStatus.ToString().ToUpper() == "UNAUTHORIZED" && api.response.ToUpper().Contains("THIS SERVER COULD NOT VERIFY THAT YOU ARE AUTHORIZED TO ACCESS THE URL"))
                        {
                            // Only the API_Requests row is expired here; account statuses stay as
                            // they are.
                            updateAPIRequestStatus(APITokenDetails.ID, APITokenDetails.UserID);
                            ret = "AccessToken expired.";
                        }
                        else if (api.response.ToUpper().Contains("STATUS NOT ACTIVE"))
                        {
                            ret = "Session expired. Click to renew it.";
                       
                            updateAPIRequestStatus(APITokenDetails.ID, APITokenDetails.UserID);
                            string AccountStatus = UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Expired");
                            Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + AccountStatus + ", AccountID : " + APITokenDetails.AccountID, DateTime.Now);
                        }
                        else
                        {
                            // Any other failure, such as a 403 or a 500, returns the HTTP status
                            // text and expires both the request row and the accounts. With no
                            // server response, httpDescription is "", and "" is what this method
                            // returns.
                            ret = api.httpDescription;
                            updateAPIRequestStatus(APITokenDetails.ID, APITokenDetails.UserID);
                            string AccountStatus = UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Expired");
                            Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to Expired Updated :  " + AccountStatus + ", AccountID : " + APITokenDetails.AccountID, DateTime.Now);
                        }
                    }
                    catch (Exception Ex)
                    {
                        ret = "Error in getHellenicAccounts - Response Not Parsable";
                    }
                }
                else
                {
                    ret = "Token is null";
                }
                Log("getHellenicAccounts", "END", "Returned : " + ret, DateTime.Now);
                return ret;
            }
            catch (Exception e)
            {
                Log("getHellenicAccounts", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }
        }
        /// <summary>
        /// Fetches TimeTranInterval months of transactions for AccountNo from
        /// APITokenDetails.BankURI using the stored token. It inserts new ones through
        /// PushHellenicAccountStatementToDB and sets HistoryConsent true. Non-200 answers mark all
        /// of the user's accounts at this bank Expired, but the API_Requests row is not touched.
        /// </summary>
        public string getHellenicAccountStatement(APIRequest APITokenDetails)
        {
            string ret = "Get Hellenic AccountStatement Not Completed";
            try
            {
                Log("getHellenicAccountStatement", "START", "APIRequest For UserID : " + APITokenDetails.UserID, DateTime.Now);
                AESEncDecryption aESEncDecryption = new AESEncDecryption();
                if (APITokenDetails != null)
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("Authorization", "Bearer " + APITokenDetails.Access_Token);
                    headers.Add("x-client-id", APITokenDetails.client_id);
                    RestAPIRequest api = new RestAPIRequest()
                    {
                        contentType = JSONContent,
                        methodType = "GET",
                        requireAuthorization = true,
                        URL = isProduction ? PSD2_Hellenic_GetAccStatement : PSD2_Hellenic_GetAccStatement,
                        headers = headers,
                        body = "",
                    };
                    // Dates go out as 12-digit yyyyMMddHHmm text, precise to the minute.
                    string startDateVar = DateTime.Now.AddMonths(-TimeTranInterval).ToString("yyyyMMddHHmm");
                    string endDateVar = DateTime.Now.ToString("yyyyMMddHHmm");
                    api.BankURI = APITokenDetails.BankURI;
                    api.URL = api.URL.Replace("ACCOUNTNOVAR", APITokenDetails.AccountNo).Replace("STARTDATEVAR", startDateVar).Replace("ENDDATEVAR", endDateVar);
                    bool tryAgain = true;
                    int counter = 0;
                    APITokenDetails.FunctionName = "Hellenic_GetAccStatement";
                    while (tryAgain)
                    {
                        callWebService(ref api, APITokenDetails);
                        counter++;
                        // Besides "Unknown Error", any body containing "404" causes a retry, up to
                        // five calls in total.
                        tryAgain = (api.response.Contains("Unknown Error") || api.response.Contains("404")) && counter < 5;
                    }
                    if (isTrace)
                    {
                        Log("getHellenicAccountStatement", "Api Call", "Nbr Of Trials : " + counter + "- final Response = " + api.response, DateTime.Now);
                    }
                    try
                    {
                        if (api.httpStatus.ToString() == "200")
                        {
                            HellenicAccountsStatement transList = deserializeJSON<HellenicAccountsStatement>(api.response);
                            if (transList == null)
                            {
                                ret = "Get Hellenic Accounts Statement Empty response";
                                if (isTrace)
                                {
                                    Log("getHellenicAccountStatement", "Api Call", "Empty Response", DateTime.Now);
                                }
                            }
                            else
                            {
                                ret = "Get Hellenic Accounts Statement success response";
                                // Zero transactions only logs a warning: nothing is inserted and
                                // HistoryConsent does not change. A null payload or transactions
                                // list throws and is reported as not parsable.
                                if (transList.payload.transactions.Count() == 0)
                                {
                                    if (isTrace)
                                    {
                                        Log("getHellenicAccountStatement", "Warning", "transactions count  : " + transList.payload.transactions.Count().ToString(), DateTime.Now);
                                    }
                                }
                                else
                                {
                                    string status = PushHellenicAccountStatementToDB(transList, APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID);
                                    string UpdateAccountsHistConsentStatus = UpdateAccountsHistConsent(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, true);

                                    if (isTrace)
                                    {
                                        Log("getHellenicAccountStatement", "InsertAcctStatement", "Status : " + status, DateTime.Now);
                                    }
                                }
                            }
                        }
                        else if (api.httpStatus.ToString().ToUpper() == "UNAUTHORIZED" && api.response.ToUpper().Contains("THIS SERVER COULD NOT VERIFY THAT YOU ARE AUTHORIZED TO ACCESS THE URL"))
                        {
                            ret = "AccessToken expired.";
                            // getInstance() returns the shared instance, which is this same object
                            // whenever it was obtained through getInstance.
                            string AccountStatus = getInstance().UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Expired");
                        }
                        else
                        {
                            // ret becomes the HTTP status text. It is "" when no response came
                            // back, and the final return then uses the not-completed text instead.
                            ret = api.httpDescription;
                            string AccountStatus = getInstance().UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Expired");
                        }
                    }
                    catch (Exception Ex)
                    {
                        ret = "Error in getting AccountStatements - Response Not Parsable";
                    }
                }
                else
                {
                    ret = "Token is null";
                }
                Log("getHellenicAccountStatement", "END", "Returned : " + ret, DateTime.Now);
                return string.IsNullOrEmpty(ret) ? "Get Hellenic Accounts Statement Not Completed" : ret;
            }
            catch (Exception e)
            {
                Log("getHellenicAccountStatement", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }
        }
        /// <summary>
        /// Fetches up to MaxTranCount transactions from the last TimeTranInterval months, stores
        /// new ones through PushBOCAccountStatementToDB and sets HistoryConsent true. Error answers
        /// either clear HistoryConsent, mark accounts Expired or only change the message. It
        /// returns a message string, or "error" when an exception reaches the outer catch.
        /// </summary>
        public string getBOCAccountStatement(APIRequest APITokenDetails, APIRequest GeneratedAPIToken)
        {
            string ret = "Get AccountStatement Not Completed";
            try
            {
                Log("getBOCAccountStatement", "START", "APIRequest For UserID : " + APITokenDetails.UserID, DateTime.Now);
                APIRequest token = new APIRequest();
                AESEncDecryption aESEncDecryption = new AESEncDecryption();
                // Token order: the stored token while valid, else the generated one while valid,
                // else a new client-credential token from getClientCredential, which also rewrites
                // the stored row. GeneratedAPIToken must be non-null once the stored token has
                // expired; otherwise reading its expires_in throws and the method returns "error".
                if (DateTime.ParseExact(APITokenDetails.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                {
                    if (DateTime.ParseExact(GeneratedAPIToken.expires_in, "yyyyMMddHHmmssfff", null) <= DateTime.Now)
                    {
                        token = getClientCredential(APITokenDetails);
                        Log("getBOCAccountStatement", "getClientCredential", "New access Token For UserID : " + APITokenDetails.UserID, DateTime.Now);
                    }
                    else
                    {
                        if (GeneratedAPIToken != null)
                            token = GeneratedAPIToken;
                        else
                            token = APITokenDetails;
                    }
                }
                else
                    token = APITokenDetails;
                if (token != null)
                {
                    // tppId and journeyId are trimmed here, unlike in getBOCAccounts.
                    Dictionary<string, string> headers = new Dictionary<string, string>()
                    {
                        { "Authorization","Bearer "+token.Access_Token},
                        { "subscriptionId",APITokenDetails.subscriptionId},
                        { "tppId", PSD2_BOC_tppId.Trim()},
                        { "originUserId",APITokenDetails.BankUserID},
                        { "timeStamp",DateTime.Now.ToString()},
                        { "journeyId",PSD2_BOC_journeyId.Trim()}
                    };
                    RestAPIRequest api = new RestAPIRequest()
                    {
                        contentType = JSONContent,
                        methodType = "GET",
                        requireAuthorization = true,
                        URL = isProduction ? PSD2_BOC_GetAccStatement : PSD2_BOC_GetAccStatement,
                        headers = headers,
                        body = "",
                    };
                    // Same day/month/year range as the history call, and "/" again is the current
                    // culture's date separator.
                    string startDateVar = DateTime.Now.AddMonths(-TimeTranInterval).ToString("dd/MM/yyyy");
                    string endDateVar = DateTime.Now.ToString("dd/MM/yyyy");
                    string maxCount = MaxTranCount.ToString();
                    api.BankURI = isProduction ? PSD2_BOC_BankApiURL : PSD2_BOC_BankApiURL;
                    // Six case-sensitive tokens are replaced. MAXCOUNTVAR becomes MaxTranCount as
                    // plain digits, so a value of 500 puts "500" in the path.
                    api.URL = api.URL.Replace("ACCOUNTNOVAR", APITokenDetails.AccountID).Replace("CLIENTIDVAR", APITokenDetails.client_id).Replace("CLIENTSECRETVAR", APITokenDetails.client_secret).Replace("STARTDATEVAR", startDateVar).Replace("ENDDATEVAR", endDateVar).Replace("MAXCOUNTVAR", maxCount);
                    bool tryAgain = true;
                    int counter = 0;
                    APITokenDetails.FunctionName = "BOC_GetAccStatement";
                    while (tryAgain)
                    {
                        callWebService(ref api, APITokenDetails);
                        counter++;
                        tryAgain = (api.response.Contains("Unknown Error") || api.response.Contains("404")) && counter < 5;
                    }
                    if (isTrace)
                    {
                        Log("getBOCAccountStatement", "Api Call", "Nbr Of Trials : " + counter + "- final Response = " + api.response, DateTime.Now);
                    }
                    try
                    {
                        if (api.httpStatus.ToString() == "200")
                        {

                            BOCAccountStatement res = deserializeJSON<BOCAccountStatement>(api.response);
                            if (res == null)
                            {
                                ret = "Get BOC Accounts Statement Empty response";
                                if (isTrace)
                                {
                                    Log("getBOCAccountStatement", "Api Call", "Empty Response", DateTime.Now);
                                }
                            }
                            else
                            {
                                ret = "Get BOC Accounts Statement success response";
                                string status = PushBOCAccountStatementToDB(res, APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID);
                                string UpdateAccountsHistConsentStatus = UpdateAccountsHistConsent(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, true);

                                if (isTrace)
                                {
                                    Log("getBOCAccountStatement", "InsertAcctStatement", "Status : " + status, DateTime.Now);
                                }
                            }
                        }
                        else if (api.response.ToUpper().ToString().Contains("STATUS ACTIVE BUT SUBSCRIPTION NOT AVAILABLE"))
                        {
                            ret = "No Consent. Click to renew it.";
                            string UpdateAccountsHistConsentStatus = getInstance().UpdateAccountsHistConsent(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, false);
                        }
                        else if (api.httpStatus.ToString().ToUpper() == "UNAUTHORIZED" && api.response.ToUpper().Contains("THIS SERVER COULD NOT VERIFY THAT YOU ARE AUTHORIZED TO ACCESS THE URL"))
                        {
                            ret = "AccessToken expired.";
                        }
                        else if (api.response.ToUpper().Contains("STATUS NOT ACTIVE"))
                        {
                            // ret becomes the HTTP status text, and every account of this user at
                            // this bank is marked Expired.
                            ret = api.httpDescription;
                            string AccountStatus = getInstance().UpdateAccountsStatusToDB(APITokenDetails.UserID, APITokenDetails.BankID, APITokenDetails.AccountID, "Expired");
                        }
                    }
                    catch (Exception Ex)
                    {
                        ret = "Error in getting AccountStatements - Response Not Parsable";
                    }
                }
                else
                {
                    ret = "Token is null";
                }
                Log("getBOCAccountStatement", "END", "Returned : " + ret, DateTime.Now);
                return string.IsNullOrEmpty(ret) ? "Get BOC Accounts Statement Not Completed" : ret;
            }
            catch (Exception e)
            {
                Log("getBOCAccountStatement", "ERROR", "Exception Message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {

            }
        }
        /// <summary>
        /// Sets HistoryConsent on one account, matched by AccountID, UserID and BankID, unless its
        /// Status is INACTIVE. Returns "True" if any row changed, "False" if none did and "error"
        /// on an exception.
        /// </summary>
        public string UpdateAccountsHistConsent(string UserID, string BankID, string AccountID,bool histConsent)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("UpdateAccountsHistConsent", "START", "UserID : " + UserID + ", BankID : " + BankID + ", AccountID : " + AccountID, DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("UpdateAccountsHistConsent", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                int i = 0;
                // Rows with a NULL Status are skipped as well, because NULL <> 'INACTIVE' is not
                // true in SQL.
                string sqlInsert = "Update User_PSD2_Accounts set HistoryConsent=@HistoryConsent where AccountID=@AccountID and UserID=@UserID and BankID=@BankID and Status<>@Status";
                cmd.CommandText = sqlInsert;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@BankID", BankID);
                cmd.Parameters.AddWithValue("@AccountID", AccountID);
                cmd.Parameters.AddWithValue("@HistoryConsent", histConsent);
                cmd.Parameters.AddWithValue("@Status", "INACTIVE");
                i = cmd.ExecuteNonQuery();
                conn.Close();
                string status = (i >= 1).ToString();
                if (isTrace)
                {
                    Log("UpdateAccountsHistConsent", "DBConnection", "Closed", DateTime.Now);
                }
                Log("UpdateAccountsHistConsent", "END", "HistoryConsent Updated to False :  " + status + ", UpdatedID : " + i, DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                Log("UpdateAccountsHistConsent", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Writes a new Status to User_PSD2_Accounts, skipping INACTIVE rows. The status text,
        /// compared without case, picks the scope. CONSENT updates one account and clears its
        /// AvailableBalance, EXPIRED updates every account the user holds at that bank, and any
        /// other value updates one account. Returns "True", "False" or "error".
        /// </summary>
        public string UpdateAccountsStatusToDB(string UserID, string BankID, string AccountID, string status)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("UpdateAstroAccountsStatusToDB", "START", "UserID : " + UserID + ", BankID : " + BankID + ", AccountID : " + AccountID + ", status : " + status, DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("UpdateAstroAccountsStatusToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                int i = 0;

                string sqlInsert;
                if (status.ToUpper() == "CONSENT")
                {
                    sqlInsert = "Update User_PSD2_Accounts set Status=@Status,AvailableBalance=@AvailableBalance where AccountID=@AccountID and UserID=@UserID and BankID=@BankID and Status<>@Status1";
                    cmd.CommandText = sqlInsert;
                }
                else if (status.ToUpper() == "EXPIRED")
                {
                    // There is no AccountID filter here. With UserID 7 and BankID 2, every
                    // non-INACTIVE account of user 7 at bank 2 becomes Expired, whichever account
                    // triggered it.
                    sqlInsert = "Update User_PSD2_Accounts set Status=@Status where UserID=@UserID and BankID=@BankID and Status<>@Status1";
                    cmd.CommandText = sqlInsert;
                }
                else
                {
                    sqlInsert = "Update User_PSD2_Accounts set Status=@Status where AccountID=@AccountID and UserID=@UserID and BankID=@BankID and Status<>@Status1";
                    cmd.CommandText = sqlInsert;
                }
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@BankID", BankID);
                // The AccountID parameter is added only for the two statements that use it.
                if (status.ToUpper() != "EXPIRED")
                {

                    cmd.Parameters.AddWithValue("@AccountID", AccountID);
                }

                // Status is stored as passed, so the callers' "Expired" and "Consent" keep their
                // mixed case in the table.
                cmd.Parameters.AddWithValue("@Status", status);
                cmd.Parameters.AddWithValue("@Status1", "INACTIVE");
                if (status.ToUpper() == "CONSENT")
                {
                    // DBNull.Value writes SQL NULL to AvailableBalance for a consent loss.
                    cmd.Parameters.AddWithValue("@AvailableBalance", DBNull.Value);
                }

                i = cmd.ExecuteNonQuery();
                conn.Close();
                string status1 = (i >= 1).ToString();
                if (isTrace)
                {
                    Log("UpdateAstroAccountsStatusToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("UpdateAstroAccountsStatusToDB", "END", "Accounts Updated :  " + status1 + ", UpdatedID : " + i, DateTime.Now);
                return status1;
            }
            catch (Exception e)
            {
                Log("UpdateAstroAccountsStatusToDB", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Updates the balance, status Active and LastDateUpdated of the single account in the
        /// details response, provided a non-INACTIVE row for it exists. Returns "True" when a row
        /// changed, "False" when none did or the account number is empty, and "error" on an
        /// exception.
        /// </summary>
        public string UpdateAstroAccountsToDB(AstroAccounts AstroAccounts, string UserID, string BankID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("UpdateAstroAccountsToDB", "START", "UserID : " + UserID + ", BankID : " + BankID + ", AstroAccounts : " + serializeToJSON(AstroAccounts), DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("UpdateAstroAccountsToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                int i = 0;
                // The IF EXISTS repeats the UPDATE's own filter, so an account with no matching
                // row is left alone; no row is ever inserted here.
                string sqlInsert = "IF EXISTS (SELECT * FROM User_PSD2_Accounts WHERE UserID=@UserID and BankID=@BankID and AccountID=@AccountID and status<>@status1) Update User_PSD2_Accounts set status=@status,AvailableBalance=@AvailableBalance,LastDateUpdated=@LastDateUpdated where AccountID=@AccountID and UserID=@UserID and BankID=@BankID and status <> @status1";
                cmd.CommandText = sqlInsert;
                if (!string.IsNullOrEmpty(AstroAccounts.AccountCommon.AccountNumber))
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@UserID", UserID);
                    cmd.Parameters.AddWithValue("@status1", "INACTIVE");
                    cmd.Parameters.AddWithValue("@status", "Active");
                    cmd.Parameters.AddWithValue("@BankID", BankID);
                    cmd.Parameters.AddWithValue("@AccountID", AstroAccounts.AccountCommon.AccountNumber);
                    // The stored AvailableBalance is the response's BookBalance.
                    cmd.Parameters.AddWithValue("@AvailableBalance", AstroAccounts.AccountCommon.BookBalance);
                    // LastDateUpdated uses a 12-digit yyMMddHHmmss form.
                    cmd.Parameters.AddWithValue("@LastDateUpdated", DateTime.Now.ToString("yyMMddHHmmss"));
                    i = cmd.ExecuteNonQuery();
                }
                conn.Close();
                string status = (i >= 1).ToString();
                if (isTrace)
                {
                    Log("UpdateAstroAccountsToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("UpdateAstroAccountsToDB", "END", "Accounts Updated :  " + status + ", UpdatedID : " + i, DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                Log("UpdateAstroAccountsToDB", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Updates the balance, status Active and LastDateUpdated for each returned account that
        /// has an accountId and an existing non-Inactive row. The statements run one by one outside
        /// any transaction, so an exception midway leaves the earlier accounts updated and returns
        /// "error".
        /// </summary>
        public string UpdateBOCAccountsToDB(List<BOCAccounts> BOCAccountslist, string UserID, string BankID)
        {
            AESEncDecryption aESEncDecryption = new AESEncDecryption();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("UpdateBOCAccountsToDB", "START", "UserID : " + UserID + ", BankID : " + BankID + ", BOCAccounts : " + serializeToJSON(BOCAccountslist), DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                string sqlInsert = "IF EXISTS (SELECT * FROM User_PSD2_Accounts WHERE UserID=@UserID and BankID=@BankID and AccountID=@AccountID and status <> @status1) Update User_PSD2_Accounts set AvailableBalance=@AvailableBalance,status=@status,LastDateUpdated=@LastDateUpdated where AccountID=@AccountID and UserID=@UserID and BankID=@BankID and status <> @status1";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("UpdateBOCAccountsToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                int i = 0;
                cmd.CommandText = sqlInsert;
                foreach (BOCAccounts b in BOCAccountslist)
                {
                    if (!string.IsNullOrEmpty(b.accountId))
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@UserID", UserID);
                        cmd.Parameters.AddWithValue("@BankID", BankID);
                        cmd.Parameters.AddWithValue("@status", "Active");
                        cmd.Parameters.AddWithValue("@status1", "Inactive");
                        cmd.Parameters.AddWithValue("@AccountID", b.accountId);
                        // The first entry of Balances is taken as the balance, so an account with
                        // an empty Balances list throws here.
                        cmd.Parameters.AddWithValue("@AvailableBalance", b.Balances[0].amount);
                        cmd.Parameters.AddWithValue("@LastDateUpdated", DateTime.Now.ToString("yyMMddHHmmss"));
                        // i is replaced on each account rather than summed, so the returned text
                        // reflects the last account written. With three accounts where only the
                        // last has no matching row, the result is "False".
                        i = cmd.ExecuteNonQuery();
                    }
                }
                conn.Close();
                String status = (i >= 1).ToString();
                if (isTrace)
                {
                    Log("UpdateBOCAccountsToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("UpdateBOCAccountsToDB", "END", "Accounts Updated :  " + status + ", UpdatedID : " + i, DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                Log("UpdateBOCAccountsToDB", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Same update as UpdateBOCAccountsToDB over payload.accounts. An account is written only
        /// when its iban is non-empty, its row is found by accountNumber, and accountCurrentBalance
        /// is stored as the balance. As there, the result reflects only the last account written,
        /// and a failure midway leaves earlier rows updated.
        /// </summary>
        public string UpdateHellenicCAccountsToDB(HellenicAccountsLst HellenicAccountslist, string UserID, string BankID)
        {
            AESEncDecryption aESEncDecryption = new AESEncDecryption();
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("UpdateHellenicCAccountsToDB", "START", "UserID : " + UserID + ", BankID : " + BankID + ", HellenicAccounts : " + serializeToJSON(HellenicAccountslist), DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                string sqlInsert = "IF EXISTS (SELECT * FROM User_PSD2_Accounts WHERE UserID=@UserID and BankID=@BankID and AccountID=@AccountID and status <> @status1) Update User_PSD2_Accounts set AvailableBalance=@AvailableBalance,status=@status,LastDateUpdated=@LastDateUpdated where AccountID=@AccountID and UserID=@UserID and BankID=@BankID and status <> @status1";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("UpdateHellenicCAccountsToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                int i = 0;
                cmd.CommandText = sqlInsert;
                foreach (HellenicAccount b in HellenicAccountslist.payload.accounts)
                {
                    if (!string.IsNullOrEmpty(b.iban))
                    {
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@UserID", UserID);
                        cmd.Parameters.AddWithValue("@BankID", BankID);
                        cmd.Parameters.AddWithValue("@status", "Active");
                        cmd.Parameters.AddWithValue("@status1", "Inactive");
                        cmd.Parameters.AddWithValue("@AccountID", b.accountNumber);
                        cmd.Parameters.AddWithValue("@AvailableBalance", b.accountCurrentBalance);
                        cmd.Parameters.AddWithValue("@LastDateUpdated", DateTime.Now.ToString("yyMMddHHmmss"));
                        i = cmd.ExecuteNonQuery();
                    }
                }
                conn.Close();
                string status = (i >= 1).ToString();
                if (isTrace)
                {
                    Log("UpdateHellenicCAccountsToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("UpdateHellenicCAccountsToDB", "END", "Accounts Updated :  " + status + ", UpdatedID : " + i, DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                Log("UpdateHellenicCAccountsToDB", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Inserts each transaction into User_PSD2_History unless the same one is already stored
        /// for this account, user and bank. Returns "True" when the summed counts reach at least 1,
        /// "False" otherwise, including for an empty list, and "error" on an exception. After an
        /// exception, rows inserted before the failure stay.
        /// </summary>
        public string PushAstroAccountsHistoryToDB(List<AstroAccountsHistory> AstroAccountsHistoryList, string UserID, string BankID, string AccountID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("PushAstroAccountsHistoryToDB", "START", "UserID : " + UserID + ", BankID : " + BankID + ", AstroAccountsHistory : " + serializeToJSON(AstroAccountsHistoryList), DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                //INSERT TO DB

                string sqlInsert = "IF NOT EXISTS ( SELECT * FROM User_PSD2_History WHERE AccountID = @AccountID AND BankID = @BankID AND UserID = @UserID AND ((@ReferenceNo <> '' and ReferenceNo = @ReferenceNo) or(@ReferenceNo = '' and TranDate = @TranDate and Description = @Description and Amount = @Amount))) Insert into User_PSD2_History values (@AccountID,@UserID,@BankID,@isDebit,@Amount,@Description,@ReferenceNo,@TranDate,@DateCreated) ";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("PushAstroAccountsHistoryToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                int i = 0;
                // Duplicates are found by ReferenceNo when it is non-empty, otherwise by date,
                // description and amount together. Two reference-less transactions on the same day
                // with the same description and amount are stored once; with different references,
                // both are stored. The INSERT names no columns, so its nine values must follow the
                // table's column order.
                cmd.CommandText = sqlInsert;
                foreach (var item in AstroAccountsHistoryList)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@AccountID", AccountID);
                    cmd.Parameters.AddWithValue("@UserID", UserID);
                    cmd.Parameters.AddWithValue("@BankID", BankID);
                    // TransactionType is compared upper-cased, so "Debit" and "DEBIT" both mark a
                    // debit. Any other value counts as a credit.
                    cmd.Parameters.AddWithValue("@isDebit", item.TransactionType.ToUpper() == "DEBIT");
                    cmd.Parameters.AddWithValue("@Amount", item.TransactionAmount);
                    // The two description parts are joined with CRLF. Description is part of the
                    // duplicate test, so a change in either part makes a reference-less
                    // transaction count as new.
                    cmd.Parameters.AddWithValue("@Description", item.TransactionDescription1 + "\r\n" + item.TransactionDescription2);
                    cmd.Parameters.AddWithValue("@ReferenceNo", item.ChequeNumber);
                    // PostedDate must be yyyy-MM-dd, otherwise ParseExact throws and the method
                    // returns "error". It is stored as 8-digit yyyyMMdd.
                    cmd.Parameters.AddWithValue("@TranDate", DateTime.ParseExact(item.PostedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("yyyyMMdd"));
                    cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    i = i + cmd.ExecuteNonQuery();
                }
                conn.Close();
                String status = (i >= 1).ToString();
                if (isTrace)
                {
                    Log("PushAstroAccountsHistoryToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("PushAstroAccountsHistoryToDB", "END", "Accounts History Inserted :  " + status + ", insertID : " + i, DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                Log("PushAstroAccountsHistoryToDB", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Same duplicate-checked insert as PushAstroAccountsHistoryToDB, over the statement's
        /// transaction list. A transaction is a debit when dcInd is "D" in any case, the amount is
        /// transactionAmount.amount, and the transaction id is the ReferenceNo. Returns "True",
        /// "False" or "error" on the same terms.
        /// </summary>
        public string PushBOCAccountStatementToDB(BOCAccountStatement BOCAccountStatementList, string UserID, string BankID, string AccountID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("PushBOCAccountStatementToDB", "START", "UserID : " + UserID + ", BankID : " + BankID + ", BOCAccountStatementList : " + serializeToJSON(BOCAccountStatementList), DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                //INSERT TO DB

                string sqlInsert = "IF NOT EXISTS ( SELECT * FROM User_PSD2_History WHERE AccountID = @AccountID AND BankID = @BankID AND UserID = @UserID AND((@ReferenceNo <> '' and ReferenceNo = @ReferenceNo) or(@ReferenceNo = '' and TranDate = @TranDate and Description = @Description and Amount = @Amount)) ) Insert into User_PSD2_History values (@AccountID,@UserID,@BankID,@isDebit,@Amount,@Description,@ReferenceNo,@TranDate,@DateCreated)";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("PushBOCAccountStatementToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                int i = 0;
                cmd.CommandText = sqlInsert;
                foreach (var item in BOCAccountStatementList.transaction)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@AccountID", AccountID);
                    cmd.Parameters.AddWithValue("@UserID", UserID);
                    cmd.Parameters.AddWithValue("@BankID", BankID);
                    cmd.Parameters.AddWithValue("@isDebit", item.dcInd.ToUpper() == "D");
                    cmd.Parameters.AddWithValue("@Amount", item.transactionAmount.amount);
                    cmd.Parameters.AddWithValue("@Description", item.description);
                    // Because id is the reference, these transactions are de-duplicated by id
                    // whenever it is non-empty.
                    cmd.Parameters.AddWithValue("@ReferenceNo", item.id);
                    // With InvariantCulture the "/" is a literal slash, so postingDate must be
                    // written with slashes, day first: "05/03/" followed by the year means day 5
                    // of month 3.
                    cmd.Parameters.AddWithValue("@TranDate", DateTime.ParseExact(item.postingDate, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("yyyyMMdd"));
                    cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    i = i + cmd.ExecuteNonQuery();
                }
                conn.Close();
                String status = (i >= 1).ToString();
                if (isTrace)
                {
                    Log("PushBOCAccountStatementToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("PushBOCAccountStatementToDB", "END", "Accounts Statement Inserted :  " + status + ", insertID : " + i, DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                Log("PushBOCAccountStatementToDB", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Same duplicate-checked insert over payload.transactions. A negative transactionAmount
        /// marks a debit, and the amount is stored with its sign as received. Returns "True",
        /// "False" or "error" on the same terms as the other two inserts.
        /// </summary>
        public string PushHellenicAccountStatementToDB(HellenicAccountsStatement HellenicAccountStatementList, string UserID, string BankID, string AccountID)
        {
            SqlCommand cmd = null;
            SqlConnection conn = null;
            try
            {
                Log("PushHellenicAccountStatementToDB", "START", "UserID : " + UserID + ", BankID : " + BankID + ", HellenicAccountStatementList : " + serializeToJSON(HellenicAccountStatementList), DateTime.Now);
                conn = new SqlConnection(conString);
                cmd = new SqlCommand();
                //INSERT TO DB

                string sqlInsert = "IF NOT EXISTS ( SELECT * FROM User_PSD2_History WHERE AccountID = @AccountID AND BankID = @BankID AND UserID = @UserID AND((@ReferenceNo <> '' and ReferenceNo = @ReferenceNo) or(@ReferenceNo = '' and TranDate = @TranDate and Description = @Description and Amount = @Amount)) ) Insert into User_PSD2_History values (@AccountID,@UserID,@BankID,@isDebit,@Amount,@Description,@ReferenceNo,@TranDate,@DateCreated)";
                cmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                if (isTrace)
                {
                    Log("PushHellenicAccountStatementToDB", "DBConnection", "Opened", DateTime.Now);
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                int i = 0;
                cmd.CommandText = sqlInsert;
                foreach (var item in HellenicAccountStatementList.payload.transactions)
                {
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@AccountID", AccountID);
                    cmd.Parameters.AddWithValue("@UserID", UserID);
                    cmd.Parameters.AddWithValue("@BankID", BankID);
                    cmd.Parameters.AddWithValue("@isDebit", item.transactionAmount < 0);
                    cmd.Parameters.AddWithValue("@Amount", item.transactionAmount);
                    cmd.Parameters.AddWithValue("@Description", item.paymentNotes);
                    // ReferenceNo is transactionNumber + sequenceNumber, and that combined value
                    // decides duplicates whenever it is non-empty.
                    cmd.Parameters.AddWithValue("@ReferenceNo", item.transactionNumber+item.sequenceNumber);
                    // actualDateTime is 12-digit yyyyMMddHHmm, and only its date part is kept as
                    // yyyyMMdd.
                    cmd.Parameters.AddWithValue("@TranDate", DateTime.ParseExact(item.actualDateTime, "yyyyMMddHHmm", CultureInfo.InvariantCulture).ToString("yyyyMMdd"));
                    cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmssfff"));
                    i = i + cmd.ExecuteNonQuery();
                }
                conn.Close();
                String status = (i >= 1).ToString();
                if (isTrace)
                {
                    Log("PushHellenicAccountStatementToDB", "DBConnection", "Closed", DateTime.Now);
                }
                Log("PushHellenicAccountStatementToDB", "END", "Accounts Statement Inserted :  " + status + ", insertID : " + i, DateTime.Now);
                return status;
            }
            catch (Exception e)
            {
                Log("PushHellenicAccountStatementToDB", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Sends one plain-text message through the SMTP server named in a MAIL_Parameters row,
        /// from that row's MAIL_FROM account. Returns true after Send completes and false when the
        /// table is empty or anything throws.
        /// </summary>
        public bool SendMail(string to, string subject, string body)
        {
            Log("SendMail", "START", "to = " + to + ", subject = " + subject + ", Body = " + body, DateTime.Now);
            SqlConnection con = new SqlConnection(conString);
            bool ret = false;
            try
            {
                string account = "";
                string smtpHost = "";
                int port = 0;
                string pass = "";
                string sqlSelect = "select top 1 SMTP_IP, SMTP_Port, MAIL_FROM " +
                    "from MAIL_Parameters";
                SqlCommand cmd = new SqlCommand(sqlSelect, con);
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
                if (isTrace)
                {
                    Log("SendMail", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                SqlDataReader reader = cmd.ExecuteReader();
                // Without ORDER BY, "top 1" returns whichever row SQL Server reads first, so with
                // several rows the choice is not fixed.
                if (reader.HasRows && reader.Read())
                {
                    smtpHost = reader["SMTP_IP"].ToString();
                    account = reader["MAIL_FROM"].ToString();
                    // SMTP_Port must hold an integer; int.Parse throws otherwise and the method
                    // returns false.
                    port = int.Parse(reader["SMTP_Port"].ToString());
                    pass = "SMTP_PASSWORD_PLACEHOLDER";
                    // The database connection is closed before the SMTP exchange, so it is not
                    // held open while the mail is sent.
                    con.Close();
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    MailMessage message = new MailMessage(account, to, subject, body);
                    SmtpClient client = new SmtpClient(smtpHost, port);
                    client.Credentials = new NetworkCredential(account, pass);
                    // EnableSsl makes SmtpClient upgrade the connection with STARTTLS, under the
                    // process-wide TLS 1.2 setting made just above.
                    client.EnableSsl = true;
                    client.Send(message);
                    ret = true;

                }
                else
                {
                    ret = false;
                }
                Log("SendMail", "END", "Returned  : " + ret.ToString(), DateTime.Now);
                return ret;
            }
            catch (Exception e)
            {
                Log("SendMail", "ERROR", "Exception message : " + e.Message, DateTime.Now);
                return false;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == System.Data.ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }
    }
}
