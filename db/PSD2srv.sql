-- mideVel service database (Initial Catalog PSD2srv): the tables and columns that Global.cs reads and writes.
CREATE TABLE PSD2_SrvConfig (
    id int IDENTITY(1,1) PRIMARY KEY,
    srv_MsTimeDelay int,
    dateCreated nvarchar(14),
    dateTreated nvarchar(14),
    srv_minutesToNotifyMaintenance int,
    srv_autoSwitch bit,
    scheduledTime nvarchar(50),
    ContactPhoneNumber nvarchar(50),
    MaxTranCount int,
    TimeTranInterval int
);
CREATE TABLE PSD2_SrvDetails (
    id int IDENTITY(1,1) PRIMARY KEY,
    srv_name nvarchar(100),
    srv_status nvarchar(10),
    srv_dateCreated nvarchar(17),
    srv_dateProcessed nvarchar(17),
    srv_TreatedBy int,
    priority int,
    isProduction bit
);
CREATE TABLE Utilities (
    id int IDENTITY(1,1) PRIMARY KEY,
    utilityKey nvarchar(100),
    utilityValue nvarchar(max),
    isProduction bit
);
CREATE TABLE PSD2_Banks (
    ID int IDENTITY(1,1) PRIMARY KEY,
    BankName nvarchar(100),
    isPSD2 int,
    URL nvarchar(500),
    ClientID nvarchar(200),
    ClientSecret nvarchar(200),
    BIC nvarchar(20),
    RedirectURL nvarchar(500),
    ConsentURL nvarchar(500),
    DateCreated nvarchar(17)
);
CREATE TABLE User_PSD2_Accounts (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserID int,
    BankID int,
    AccountID nvarchar(100),
    AccountNo nvarchar(200),
    AccountDesc nvarchar(200),
    Currency nvarchar(3),
    AvailableBalance decimal(18,2),
    HistoryConsent bit,
    Status nvarchar(20),
    DateCreated nvarchar(17),
    LastDateUpdated nvarchar(12)
);
CREATE TABLE API_Requests (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserID int,
    BankID int,
    BankUserID nvarchar(100),
    RedirectURL nvarchar(500),
    token_type nvarchar(50),
    access_token nvarchar(max),
    expires_in nvarchar(17),
    consented_on nvarchar(50),
    scope nvarchar(500),
    startDate nvarchar(10),
    endDate nvarchar(10),
    subscriptionId nvarchar(200),
    status nvarchar(50),
    description nvarchar(500),
    selectedAccounts nvarchar(max),
    transactionHistory bit,
    balance bit,
    details bit,
    checkFundsAvailability bit,
    [limit] decimal(18,2),
    currency nvarchar(3),
    amount decimal(18,2),
    DateCreated nvarchar(17),
    refresh_token nvarchar(max),
    refresh_token_expires_in nvarchar(17),
    APIStatus nvarchar(20),
    DateUpdated nvarchar(17)
);
CREATE TABLE User_PSD2_History (
    ID int IDENTITY(1,1) PRIMARY KEY,
    AccountID nvarchar(100),
    UserID int,
    BankID int,
    isDebit bit,
    Amount decimal(18,2),
    Description nvarchar(max),
    ReferenceNo nvarchar(100),
    TranDate nvarchar(8),
    DateCreated nvarchar(15)
);
CREATE TABLE MAIL_Parameters (
    id int IDENTITY(1,1) PRIMARY KEY,
    SMTP_IP nvarchar(100),
    SMTP_Port int,
    MAIL_FROM nvarchar(200)
);
