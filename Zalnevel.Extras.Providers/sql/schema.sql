-- The tables, stored procedures and site properties of the site's database that the providers read
-- and write. Run batch by batch at each GO.

EXEC sp_addextendedproperty @name = N'DBVersion', @value = N'1.0.0.0';

CREATE TABLE G_OptionsDefault (
    OptionsDefaultID INT IDENTITY(1,1) PRIMARY KEY,
    [Description] NVARCHAR(255) NOT NULL,
    [Value] NVARCHAR(MAX) NULL,
    ToolTip NVARCHAR(MAX) NULL,
    Sys BIT NOT NULL DEFAULT 0
);

CREATE TABLE G_OptionsSchool (
    OptionsSchoolID INT IDENTITY(1,1) PRIMARY KEY,
    OptionsDefaultID INT NOT NULL,
    SchoolID INT NOT NULL,
    [Value] NVARCHAR(MAX) NULL
);

CREATE TABLE G_EventLog (
    EventLogID INT IDENTITY(1,1) PRIMARY KEY,
    Severity INT NOT NULL,
    EventType INT NOT NULL,
    Component INT NOT NULL,
    ZalnevelUserID INT NOT NULL,
    Computer NVARCHAR(255) NULL,
    EventMessage NVARCHAR(MAX) NULL,
    SchoolID INT NOT NULL,
    EventDate DATETIME NOT NULL
);

CREATE TABLE G_ExtrasData (
    ExtraDataID INT IDENTITY(1,1) PRIMARY KEY,
    ExtraID INT NOT NULL,
    SchoolID INT NOT NULL,
    RecordType INT NOT NULL,
    KeyValue NVARCHAR(255) NULL,
    Data1 NVARCHAR(MAX) NULL,
    Data2 NVARCHAR(MAX) NULL
);

CREATE TABLE G_Regions (
    RegionID INT PRIMARY KEY,
    Code NVARCHAR(20) NOT NULL,
    RegionName NVARCHAR(100) NOT NULL,
    SortOrder INT NOT NULL DEFAULT 0
);

-- Text columns hold '' rather than NULL: the providers read them as strings.
CREATE TABLE G_Schools (
    SchoolID INT PRIMARY KEY,
    RegionID INT NOT NULL,
    Code NVARCHAR(20) NOT NULL DEFAULT '',
    SchoolName NVARCHAR(100) NOT NULL,
    Director NVARCHAR(100) NOT NULL DEFAULT '',
    EmailAddress NVARCHAR(255) NOT NULL DEFAULT '',
    Address1 NVARCHAR(100) NOT NULL DEFAULT '',
    Address2 NVARCHAR(100) NOT NULL DEFAULT '',
    City NVARCHAR(100) NOT NULL DEFAULT '',
    Region NVARCHAR(100) NOT NULL DEFAULT '',
    PostalCode NVARCHAR(20) NOT NULL DEFAULT '',
    AreaCode1 NVARCHAR(10) NOT NULL DEFAULT '',
    PhoneNumber1 NVARCHAR(20) NOT NULL DEFAULT '',
    SortOrder INT NOT NULL DEFAULT 0,
    SyncAttendance BIT NOT NULL DEFAULT 0
);

-- One row per school: which of the site's modules are locked in for it.
CREATE TABLE G_SchoolLocks (
    SchoolID INT PRIMARY KEY,
    FDLocked BIT NOT NULL DEFAULT 0,
    FALocked BIT NOT NULL DEFAULT 0,
    AGLocked BIT NOT NULL DEFAULT 0,
    MTLocked BIT NOT NULL DEFAULT 0,
    EDLocked BIT NOT NULL DEFAULT 0,
    PRLocked BIT NOT NULL DEFAULT 0,
    ELLocked BIT NOT NULL DEFAULT 0
);

CREATE TABLE G_ExternalSystemMap (
    ExternalSystemMapID INT IDENTITY(1,1) PRIMARY KEY,
    ExtraID INT NOT NULL,
    SchoolID INT NOT NULL,
    ExternalKeyName NVARCHAR(255) NOT NULL,
    ExternalKeyValue NVARCHAR(255) NULL
);

CREATE TABLE G_Person (
    PersonID INT PRIMARY KEY,
    PersonGlobalID UNIQUEIDENTIFIER NOT NULL,
    FirstName NVARCHAR(100) NULL,
    LastName NVARCHAR(100) NULL
);

CREATE TABLE AR_Account (
    AccountID INT PRIMARY KEY,
    SchoolID INT NOT NULL,
    AccountKey NVARCHAR(50) NOT NULL
);

CREATE TABLE AR_AccountPayorRel (
    AccountPayorRelID INT IDENTITY(1,1) PRIMARY KEY,
    AccountID INT NOT NULL,
    PersonID INT NOT NULL
);

CREATE TABLE AR_AccountLedgerRel (
    AccountLedgerRelID INT PRIMARY KEY,
    AccountID INT NOT NULL,
    AgencyID INT NOT NULL
);
GO

CREATE PROCEDURE G_OptionsDefault_Value_ByDescription @Description NVARCHAR(255)
AS
SELECT [Value] FROM G_OptionsDefault WHERE [Description] = @Description;
GO

CREATE PROCEDURE G_OptionsSchool_Value_ByDescriptionSchool @SchoolID INT, @Description NVARCHAR(255)
AS
SELECT OS.[Value] FROM G_OptionsSchool OS
    INNER JOIN G_OptionsDefault OD ON OS.OptionsDefaultID = OD.OptionsDefaultID
    WHERE OD.[Description] = @Description AND OS.SchoolID = @SchoolID;
GO

CREATE PROCEDURE G_OptionsSchool_Insert @OptionsDefaultID INT, @SchoolID INT, @Value NVARCHAR(MAX)
AS
INSERT INTO G_OptionsSchool (OptionsDefaultID, SchoolID, [Value]) VALUES (@OptionsDefaultID, @SchoolID, @Value);
SELECT CAST(SCOPE_IDENTITY() AS varchar(10));
GO

-- Updates only while the row still holds the values it was read with.
CREATE PROCEDURE G_OptionsSchool_Update @OptionsSchoolID INT, @OptionsDefaultID INT, @SchoolID INT, @Value NVARCHAR(MAX),
    @originalSchoolID INT, @originalValue NVARCHAR(MAX), @originalOptionsDefaultID INT
AS
UPDATE G_OptionsSchool SET OptionsDefaultID = @OptionsDefaultID, SchoolID = @SchoolID, [Value] = @Value
    WHERE OptionsSchoolID = @OptionsSchoolID AND SchoolID = @originalSchoolID
    AND OptionsDefaultID = @originalOptionsDefaultID AND ISNULL([Value], '') = @originalValue;
GO

CREATE PROCEDURE G_EventLog_Insert @Severity INT, @EventType INT, @Component INT, @ZalnevelUserID INT,
    @Computer NVARCHAR(255), @EventMessage NVARCHAR(MAX), @SchoolID INT, @EventDate DATETIME
AS
INSERT INTO G_EventLog (Severity, EventType, Component, ZalnevelUserID, Computer, EventMessage, SchoolID, EventDate)
    VALUES (@Severity, @EventType, @Component, @ZalnevelUserID, @Computer, @EventMessage, @SchoolID, @EventDate);
GO

CREATE PROCEDURE G_ExtrasData_GetInfoByExtraIdSchoolIdTypeId @ExtraID INT, @SchoolID INT, @RecordType INT
AS
SELECT ExtraDataID FROM G_ExtrasData WHERE ExtraID = @ExtraID AND SchoolID = @SchoolID AND RecordType = @RecordType;
GO

CREATE PROCEDURE G_ExtrasData_Insert @ExtraID INT, @RecordType INT, @SchoolID INT, @KeyValue NVARCHAR(255),
    @Data1 NVARCHAR(MAX), @Data2 NVARCHAR(MAX)
AS
INSERT INTO G_ExtrasData (ExtraID, RecordType, SchoolID, KeyValue, Data1, Data2)
    VALUES (@ExtraID, @RecordType, @SchoolID, @KeyValue, @Data1, @Data2);
GO

CREATE PROCEDURE G_ExtrasData_UpdateRecord @ExtraDataID INT, @ExtraID INT, @RecordType INT, @SchoolID INT,
    @KeyValue NVARCHAR(255), @Data1 NVARCHAR(MAX), @Data2 NVARCHAR(MAX)
AS
UPDATE G_ExtrasData SET ExtraID = @ExtraID, RecordType = @RecordType, SchoolID = @SchoolID, KeyValue = @KeyValue,
    Data1 = @Data1, Data2 = @Data2
    WHERE ExtraDataID = @ExtraDataID;
GO

CREATE PROCEDURE G_Schools_GetInfoBySchoolID @SchoolID INT
AS
SELECT SchoolName, Director, EmailAddress, Address1, Address2, City, Region, PostalCode, AreaCode1, PhoneNumber1
    FROM G_Schools WHERE SchoolID = @SchoolID;
GO

CREATE PROCEDURE G_Schools_LoadAll
AS
SELECT SchoolID, SchoolName, Director, EmailAddress, Address1, Address2, City, Region, PostalCode, AreaCode1, PhoneNumber1
    FROM G_Schools ORDER BY SortOrder;
GO

CREATE PROCEDURE G_Schools_LoadSyncAttendance
AS
SELECT SchoolID, SyncAttendance FROM G_Schools;
GO

-- @SchoolIDs lists the schools that sync attendance, as "3,7,12"; every other school stops.
CREATE PROCEDURE G_Schools_UpdateSyncAttendance @SchoolIDs NVARCHAR(MAX)
AS
UPDATE G_Schools SET SyncAttendance =
    CASE WHEN ',' + @SchoolIDs + ',' LIKE '%,' + CAST(SchoolID AS varchar(10)) + ',%' THEN 1 ELSE 0 END;
GO

CREATE PROCEDURE G_Schools_GetLockOverviewForSchool @schoolId INT
AS
SELECT FDLocked, FALocked, AGLocked, MTLocked, EDLocked, PRLocked, ELLocked FROM G_SchoolLocks WHERE SchoolID = @schoolId;
GO
