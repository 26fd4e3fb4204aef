/*
 * Tests of the service's bank synchronisation against the sample data of three banks. Each test
 * first changes seeded rows through Srv, runs one or more Ticks, then checks account balances,
 * status and consent flags, imported history, stored tokens and the rows of the request log.
 * SrvValue reads one value from the service tables and LogsValue one from the request log. The
 * small helpers below turn those reads into typed values keyed by account, bank or function name.
 * Running Tick twice and expecting the same history count is how the tests prove that nothing is
 * imported twice.
 */
using System;
using Xunit;

namespace mideVel.Tests
{
    /// <summary>
    /// The sample user has an Astro account (bank 1), two Bank of Cyprus accounts (bank 2) and a
    /// Hellenic account (bank 3), served by the bank API stand-in from stubs/bank-data.json.
    /// </summary>
    public class BankSyncTests : TestBase
    {
        // Astro account numbers of the stand-in's data, encrypted with openssl as the README shows.
        const string RevokedAstro = "8ab8cf2c1f0e3d4b5a69788796a5b4c3cf94881bf5d8c68fbbecf2b2df4e46f7";
        const string UnknownErrorAstro = "8ab8cf2c1f0e3d4b5a69788796a5b4c311c95bd9a77a1eee6bd7c46f5f23223e";
        const string InactiveAstro = "8ab8cf2c1f0e3d4b5a69788796a5b4c3364a3a6989e0de20b8e853d2bece9581";

        decimal Balance(string accountId) => (decimal)SrvValue("select AvailableBalance from User_PSD2_Accounts where AccountID = @p0", accountId);
        int History(string accountId) => (int)SrvValue("select count(*) from User_PSD2_History where AccountID = @p0", accountId);
        string Token(int bankId) => (string)SrvValue("select access_token from API_Requests where BankID = @p0", bankId);
        string Status(string accountId) => (string)SrvValue("select Status from User_PSD2_Accounts where AccountID = @p0", accountId);
        bool HistoryConsent(string accountId) => (bool)SrvValue("select HistoryConsent from User_PSD2_Accounts where AccountID = @p0", accountId);
        int Calls(string functionName) => (int)LogsValue("select count(*) from PSD2_API_Requests where FunctionName = @p0", functionName);

        // Job 5
        [Fact]
        public void AstroSyncRefreshesTheTokenUpdatesTheBalanceAndImportsHistoryOnce()
        {
            Tick();
            Assert.StartsWith("astro-", Token(1));
            // expires_in is text in the yyyyMMddHHmmssfff form, so an ordinal comparison with the
            // current time written the same way tells whether the new token expires later.
            Assert.True(string.CompareOrdinal((string)SrvValue("select expires_in from API_Requests where BankID = 1"), DateTime.Now.ToString("yyyyMMddHHmmssfff")) > 0);
            Assert.Equal(1520.75m, Balance("100200300"));
            Assert.Equal(3, History("100200300"));
            Assert.True(HistoryConsent("100200300"));
            // The imported line keeps its CR LF and an empty ReferenceNo, and the text is matched
            // through a parameter.
            Assert.Equal(1, SrvValue("select count(*) from User_PSD2_History where AccountID = '100200300' and ReferenceNo = '' and Description = @p0", "Salary\r\nEmployer Ltd"));
            Tick();
            Assert.Equal(3, History("100200300"));
        }

        // Job 6: at most MaxTranCount statement lines, the newest first.
        [Fact]
        public void BocSyncGetsATokenUpdatesBalancesAndImportsTheStatementOnce()
        {
            Srv("update PSD2_SrvConfig set MaxTranCount = 3");
            Tick();
            Assert.StartsWith("boc-", Token(2));
            Assert.Equal(2500.40m, Balance("351012345671"));
            Assert.Equal(10000m, Balance("351012345672"));
            Assert.Equal(3, History("351012345671"));
            Assert.Equal(0, SrvValue("select count(*) from User_PSD2_History where ReferenceNo in ('BOC-T-0001', 'BOC-T-0002')"));
            Assert.Equal(true, SrvValue("select isDebit from User_PSD2_History where ReferenceNo = 'BOC-T-0004'"));
            Tick();
            Assert.Equal(3, History("351012345671"));
        }

        // A 401 while the stored token looks valid is retried once, with a new token; a statement
        // call that is refused again is counted as an API error and the tick goes on.
        [Fact]
        public void BocRetriesOnAccessTokenExpired()
        {
            // The stored token is not one the bank issued, but its expiry is an hour ahead, so the
            // service uses it and the bank answers 401.
            Srv("update API_Requests set access_token = 'not-issued', expires_in = @p0 where BankID = 2", DateTime.Now.AddHours(1).ToString("yyyyMMddHHmmssfff"));
            // Wait bounds the tick to one minute, so an endless retry loop fails the test instead
            // of hanging it.
            Assert.True(System.Threading.Tasks.Task.Run(() => Tick()).Wait(60000));
            Assert.Equal(1, LogsValue("select count(*) from PSD2_API_Requests where FunctionName = 'BOC_GetAvlBalance' and httpStatus = 'Unauthorized'"));
            Assert.StartsWith("boc-", Token(2));
            Assert.Equal(2500.40m, Balance("351012345671"));
            Assert.Equal(5, History("351012345671"));
            // A wrong secret in the stored statement request makes every statement call fail.
            // There are two bank 2 accounts, each refused once and then once more after the retry,
            // which gives the 4 counted below.
            Srv("update Utilities set utilityValue = replace(utilityValue, 'client_secret=CLIENTSECRETVAR', 'client_secret=wrong') where utilityKey = 'PSD2_BOC_GetAccStatement'");
            // Bank 3's balance is set to 5 so that the last check shows bank 3 was still
            // synchronised after bank 2's errors.
            Srv("update User_PSD2_Accounts set AvailableBalance = 5 where BankID = 3");
            Assert.True(System.Threading.Tasks.Task.Run(() => Tick()).Wait(60000));
            Assert.Equal(4, LogsValue("select count(*) from PSD2_API_Requests where FunctionName = 'BOC_GetAccStatement' and httpStatus = 'Unauthorized'"));
            Assert.Equal(2, LogCount("PROCESS", "WARNING ", "APIErrors : %"));
            Assert.Equal(845.10m, Balance("0123456789"));
        }

        // Job 7
        [Fact]
        public void HellenicSyncUpdatesBalancesAndImportsTheStatementOnce()
        {
            Tick();
            Assert.Equal(845.10m, Balance("0123456789"));
            Assert.Equal(3, History("0123456789"));
            // A debit line is stored as a negative amount.
            Assert.Equal(-1.50m, (decimal)SrvValue("select Amount from User_PSD2_History where ReferenceNo = 'HB00022'"));
            Tick();
            Assert.Equal(3, History("0123456789"));
            Assert.Equal("Active", Status("0123456789"));
        }

        // Job 8, and the bank replies that expire the accounts.
        [Theory]
        [InlineData("update API_Requests set APIStatus = 'Expired'", 0, false)]
        [InlineData("update API_Requests set APIStatus = 'Expired' where BankID = 1", 1, true)]
        [InlineData("update API_Requests set refresh_token_expires_in = '20200101000000000' where BankID = 1", 1, true)]
        [InlineData("update User_PSD2_Accounts set AccountID = '100200303', AccountNo = '" + InactiveAstro + "' where BankID = 1", 1, false)]
        [InlineData("update API_Requests set startDate = null, endDate = '01/01/2020' where BankID = 2", 2, true)]
        [InlineData("update API_Requests set subscriptionId = null where BankID = 2", 2, false)]
        [InlineData("update API_Requests set subscriptionId = 'SUB-0003' where BankID = 2", 2, false)]
        [InlineData("update API_Requests set expires_in = '20200101000000000' where BankID = 3", 3, true)]
        [InlineData("update API_Requests set access_token = 'not-issued' where BankID = 3", 3, true)]
        [InlineData("update API_Requests set access_token = 'hel-access-3' where BankID = 3", 3, true)]
        public void AccountsWithoutAValidConsentExpire(string setup, int bankId, bool requestExpires)
        {
            // Each row breaks one bank's consent. In the first row every request is expired and
            // bankId is 0, so every account must expire; since no request has BankID 0, the last
            // check expects 0.
            Srv(setup);
            Tick();
            // Bank 0 stands for all of the user's banks.
            Assert.Equal(0, SrvValue("select count(*) from User_PSD2_Accounts where (BankID = @p0 or @p0 = 0) and Status <> 'Expired'", bankId));
            // Accounts of the other banks must keep their status.
            Assert.Equal(0, SrvValue("select count(*) from User_PSD2_Accounts where BankID <> @p0 and @p0 <> 0 and Status = 'Expired'", bankId));
            Assert.Equal(requestExpires ? 1 : 0, SrvValue("select count(*) from API_Requests where BankID = @p0 and APIStatus = 'Expired'", bankId));
        }

        [Fact]
        public void UnknownBankNameIsOnlyLogged()
        {
            Srv("update PSD2_Banks set BankName = 'SOME OTHER BANK' where ID = 3");
            Tick();
            Assert.Equal(1, LogCount("PROCESS", "WARNING", "Invalid BankName "));
            Assert.Equal("Active", Status("0123456789"));
            // BankID is compared as text here, since the log stores it that way.
            Assert.Equal(0, LogsValue("select count(*) from PSD2_API_Requests where BankID = '3'"));
        }

        // Astro 2402 sets Consent, 2303 clears HistoryConsent, and both together end INACTIVE;
        // BOC's missing subscription sets Consent and clears HistoryConsent.
        [Fact]
        public void RevokedConsentIsRecorded()
        {
            Srv("update User_PSD2_Accounts set AccountID = '100200301', AccountNo = @p0 where BankID = 1", RevokedAstro);
            Srv("update API_Requests set subscriptionId = 'SUB-0002' where BankID = 2");
            // Consent flags and balances are set on every account so the checks below can show
            // which ones the service cleared.
            Srv("update User_PSD2_Accounts set HistoryConsent = 1, AvailableBalance = 5");
            Tick();
            Assert.Equal(1, LogCount("UpdateAstroAccountsStatusToDB", "END", "Accounts Status to CONSENT Updated :  True, AccountID : 100200301"));
            Assert.Equal("INACTIVE", Status("100200301"));
            Assert.False(HistoryConsent("100200301"));
            Assert.Equal("Consent", Status("351012345671"));
            // Setting Consent clears the balance to NULL, which comes back as DBNull.
            Assert.Equal(DBNull.Value, SrvValue("select AvailableBalance from User_PSD2_Accounts where AccountID = '351012345671'"));
            Assert.False(HistoryConsent("351012345671"));
        }

        // Job 9: every call leaves one PSD2_API_Requests row, retries included; the decrypted
        // account number is what reaches the bank (job 14).
        [Fact]
        public void EveryBankCallIsRecorded()
        {
            Tick();
            Assert.Equal(1, Calls("ASTRO_GetAccessTokenFromRefreshToken"));
            Assert.Equal(1, Calls("BOC_ClientCredential"));
            // One statement call is made for each of bank 2's two accounts.
            Assert.Equal(2, Calls("BOC_GetAccStatement"));
            Assert.Equal("/accounts/100200300", LogsValue("select URL from PSD2_API_Requests where FunctionName = 'ASTRO_GetAccountDetails'"));
            Assert.Equal(1, LogsValue("select count(*) from PSD2_API_Requests where FunctionName = 'Hellenic_GetAccounts' and httpStatus = '200' and response like '%\"accountNumber\": \"0123456789\"%' and headers like '%Bearer hel-access-1%'"));
        }

        [Fact]
        public void AstroUnknownErrorIsRetriedUpToFiveCalls()
        {
            Srv("update User_PSD2_Accounts set AccountID = '100200302', AccountNo = @p0 where BankID = 1", UnknownErrorAstro);
            Tick();
            Assert.Equal(5, Calls("ASTRO_GetAccountDetails"));
            Assert.Equal(5, Calls("ASTRO_GetAccountsTransactions"));
            Assert.Equal("Active", Status("100200302"));
        }

        // The scope of UpdateAccountsStatusToDB: Consent and any other status change one account,
        // Expired all of the user's accounts at that bank.
        [Fact]
        public void AccountStatusUpdateScope()
        {
            Srv("update User_PSD2_Accounts set AvailableBalance = 5");
            // The result is the text "True", not a bool.
            Assert.Equal("True", G.UpdateAccountsStatusToDB("1", "2", "351012345671", "Consent"));
            Assert.Equal(DBNull.Value, SrvValue("select AvailableBalance from User_PSD2_Accounts where AccountID = '351012345671'"));
            Assert.Equal("Active", Status("351012345672"));
            G.UpdateAccountsStatusToDB("1", "2", "351012345672", "Suspended");
            Assert.Equal("Consent", Status("351012345671"));
            Assert.Equal("Suspended", Status("351012345672"));
            // With Expired, the account argument "0" still expires every bank 2 account of the
            // user, while bank 1's account stays Active.
            G.UpdateAccountsStatusToDB("1", "2", "0", "Expired");
            Assert.Equal(2, SrvValue("select count(*) from User_PSD2_Accounts where BankID = 2 and Status = 'Expired'"));
            Assert.Equal("Active", Status("100200300"));
        }
    }
}
