#!/usr/bin/env bash
# Sample data for ./start.sh: prints T-SQL for the PSD2srv database, with dates relative to now,
# for one user whose Astro, Bank of Cyprus and Hellenic accounts the bank stand-in serves.
# Usage: sample-data.sh <bank stand-in port> <mail server port>
set -eu
bank="http://127.0.0.1:$1"
mail_port=$2
enc() { # AES-256-CBC, key = SHA-256 of the key string, hex of IV + cipher text (see README)
  local k iv; k=$(printf %s "$2" | openssl dgst -sha256 -r | cut -c1-64); iv=$(openssl rand -hex 16)
  printf %s%s "$iv" "$(printf %s "$1" | openssl enc -aes-256-cbc -K "$k" -iv "$iv" | od -An -v -tx1 | tr -d ' \n')"
}
key=ACCOUNT_NO_KEY_PLACEHOLDER
now=$(date +%Y%m%d%H%M%S%3N)
past=$(date -d '-1 hour' +%Y%m%d%H%M%S%3N)
later=$(date -d '+80 days' +%Y%m%d%H%M%S%3N)
start=$(date -d '-10 days' +%d/%m/%Y)
end=$(date -d '+80 days' +%d/%m/%Y)
cat <<SQL
insert into PSD2_SrvConfig (srv_MsTimeDelay, dateCreated, srv_minutesToNotifyMaintenance, srv_autoSwitch, scheduledTime, ContactPhoneNumber, MaxTranCount, TimeTranInterval) values (10000, '${now:0:14}', 5, 1, '00', '', 50, 3)
insert into PSD2_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority, isProduction) values ('PSD2srv_1', 'ON', '$now', '$now', 0, 1, 1)
insert into PSD2_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority, isProduction) values ('PSD2srv_2', 'OFF', '$now', '$now', 0, 2, 1)
insert into Utilities (utilityKey, utilityValue, isProduction) values
 ('PSD2_ASTRO_BankApiURL', '$bank/astro', 1),
 ('PSD2_ASTRO_GetAccessTokenFromRefreshToken', '/oauth2/token', 1),
 ('PSD2_ASTRO_GetAccountDetails', '/accounts/ACCOUNTNOVar', 1),
 ('PSD2_ASTRO_GetAccountsTransactions', '/accounts/ACCOUNTNOVAR/transactions?fromDate=STARTDATEVAR&toDate=ENDDATEVAR', 1),
 ('PSD2_ASTRO_client_id', 'astro-client-id', 1),
 ('PSD2_ASTRO_grant_type', 'refresh_token', 1),
 ('PSD2_ASTRO_scope', 'accounts', 1),
 ('PSD2_BOC_BankApiURL', '$bank/boc', 1),
 ('PSD2_BOC_ClientCredential', '/oauth2/token', 1),
 ('PSD2_BOC_GetAvlBalance', '/v1/accounts?client_id=CLIENTIDVAR&client_secret=CLIENTSECRETVAR', 1),
 ('PSD2_BOC_GetAccStatement', '/v1/accounts/ACCOUNTNOVAR/statement?client_id=CLIENTIDVAR&client_secret=CLIENTSECRETVAR&startDate=STARTDATEVAR&endDate=ENDDATEVAR&maxCount=MAXCOUNTVAR', 1),
 ('PSD2_BOC_client_id', 'boc-client-id', 1),
 ('PSD2_BOC_grant_type', 'client_credentials', 1),
 ('PSD2_BOC_scope', 'TPPOAuth2Security', 1),
 ('PSD2_BOC_tppId', 'singpaymentdata', 1),
 ('PSD2_BOC_journeyId', 'abc', 1),
 ('PSD2_Hellenic_GetAccounts', '/v1/accounts', 1),
 ('PSD2_Hellenic_GetAccStatement', '/v1/accounts/ACCOUNTNOVAR/statement?fromDate=STARTDATEVAR&toDate=ENDDATEVAR', 1)
insert into PSD2_Banks (BankName, isPSD2, URL, ClientID, ClientSecret, BIC, DateCreated) values ('ASTRO BANK', 1, '$bank/astro', 'astro-client-id', '', 'PIRBCY2N', '$now')
insert into PSD2_Banks (BankName, isPSD2, URL, ClientID, ClientSecret, BIC, DateCreated) values ('BANK OF CYPRUS OPEN BANKING', 1, '$bank/boc', 'boc-client-id', 'boc-client-secret', 'BCYPCY2N', '$now')
insert into PSD2_Banks (BankName, isPSD2, URL, ClientID, ClientSecret, BIC, DateCreated) values ('HELLENIC OPEN BANKING', 1, '$bank/hellenic', 'hellenic-client-id', '', 'HEBACY2N', '$now')
insert into User_PSD2_Accounts (UserID, BankID, AccountID, AccountNo, AccountDesc, Currency, HistoryConsent, Status, DateCreated) values
 (1, 1, '100200300', '$(enc 100200300 $key)', 'Astro current', 'EUR', 0, 'Active', '$now'),
 (1, 2, '351012345671', '$(enc 351012345671 $key)', 'BOC current', 'EUR', 0, 'Active', '$now'),
 (1, 2, '351012345672', '$(enc 351012345672 $key)', 'BOC savings', 'EUR', 0, 'Active', '$now'),
 (1, 3, '0123456789', '$(enc 0123456789 $key)', 'Hellenic current', 'EUR', 0, 'Active', '$now')
insert into API_Requests (UserID, BankID, BankUserID, token_type, access_token, expires_in, refresh_token, refresh_token_expires_in, APIStatus, DateCreated) values (1, 1, '', 'Bearer', 'astro-old-token', '$past', 'astro-refresh-1', '$later', 'ACTIVE', '$now')
insert into API_Requests (UserID, BankID, BankUserID, token_type, access_token, expires_in, startDate, endDate, subscriptionId, APIStatus, DateCreated) values (1, 2, 'boc-user-1', 'Bearer', 'boc-old-token', '$past', '$start', '$end', 'SUB-0001', 'ACTIVE', '$now')
insert into API_Requests (UserID, BankID, BankUserID, token_type, access_token, expires_in, APIStatus, DateCreated) values (1, 3, '', 'Bearer', 'hel-access-1', '$later', 'ACTIVE', '$now')
insert into MAIL_Parameters (SMTP_IP, SMTP_Port, MAIL_FROM) values ('localhost', $mail_port, 'midevel@localhost')
SQL
