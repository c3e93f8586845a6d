CREATE TABLE REC_Logs (
    -- Log database of the reconciliation service: its event log, the log of its calls to the bank
    -- API, and the notifications it raises for the back office. Batches are separated by GO.
    --
    -- One row per logged event; date is yyyyMMddHHmmssfff.
    id int IDENTITY(1,1) PRIMARY KEY,
    srv_Name nvarchar(50) NULL,
    eventName nvarchar(200) NULL,
    eventType nvarchar(max) NULL,
    description nvarchar(max) NULL,
    date varchar(17) NULL
)
GO
CREATE TABLE REC_API_Requests (
    -- One row per call to the bank API; response and httpStatus are filled in when it answers.
    -- DateCreated is yyyyMMddHHmmssfff.
    id int IDENTITY(1,1) PRIMARY KEY,
    methodType varchar(10) NULL,
    URL nvarchar(2000) NULL,
    contentType nvarchar(200) NULL,
    body nvarchar(max) NULL,
    headers nvarchar(max) NULL,
    response nvarchar(max) NULL,
    requireAuthorization bit NULL,
    DateCreated varchar(17) NULL,
    httpStatus varchar(50) NULL
)
GO
CREATE TABLE Modules_Notifications (
    -- Back office notifications; date is a real date and time, dateGenerated is yyyyMMddHHmmssfff.
    id int IDENTITY(1,1) PRIMARY KEY,
    module_name varchar(50) NULL,
    subject nvarchar(500) NULL,
    body nvarchar(max) NULL,
    priority int NULL,
    date datetime NULL,
    isNotificationPopUp bit NULL DEFAULT 0,
    isRead bit NULL DEFAULT 0,
    dateGenerated varchar(17) NULL
)
GO
