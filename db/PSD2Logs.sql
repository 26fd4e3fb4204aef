-- mideVel log database (Initial Catalog PSD2Logs).
CREATE TABLE PSD2_SrvLogs (
    id int IDENTITY(1,1) PRIMARY KEY,
    srv_Name nvarchar(100),
    eventName nvarchar(200),
    eventType nvarchar(200),
    description nvarchar(max),
    date nvarchar(17)
);
CREATE TABLE PSD2_API_Requests (
    id int IDENTITY(1,1) PRIMARY KEY,
    UserID nvarchar(50),
    BankID nvarchar(50),
    AccountID nvarchar(100),
    FunctionName nvarchar(100),
    methodType nvarchar(10),
    URL nvarchar(max),
    contentType nvarchar(100),
    body nvarchar(max),
    headers nvarchar(max),
    response nvarchar(max),
    requireAuthorization bit,
    DateCreated nvarchar(15),
    httpStatus nvarchar(50)
);
