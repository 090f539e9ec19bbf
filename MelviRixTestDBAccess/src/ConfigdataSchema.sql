-- Schema of the configuration database (ConfigdataEntities) on SQLite: one table per entity set,
-- the columns of the entity classes. ConfigdataDatabase.CreateIfMissing applies it to a new database.
CREATE TABLE "TBBench" (
    "id" integer NOT NULL,
    "nodeId" integer NOT NULL,
    "comment" nvarchar,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBChannel" (
    "id" integer NOT NULL,
    "deviceId" integer NOT NULL,
    "type" integer NOT NULL,
    "chNo" integer NOT NULL,
    "unit" nvarchar NOT NULL,
    "tagNo" nvarchar NOT NULL,
    "tagComment" nvarchar NOT NULL,
    "decimalPoint" integer NOT NULL,
    "origMin" real NOT NULL,
    "origMax" real NOT NULL,
    "min" real NOT NULL,
    "max" real NOT NULL,
    "rangeMin" real NOT NULL,
    "rangeMax" real NOT NULL,
    "alarmType01" integer NOT NULL,
    "alarmValue01" real NOT NULL,
    "alarmType02" integer NOT NULL,
    "alarmValue02" real NOT NULL,
    "alarmType03" integer NOT NULL,
    "alarmValue03" real NOT NULL,
    "alarmType04" integer NOT NULL,
    "alarmValue04" real NOT NULL,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBCondition" (
    "id" integer NOT NULL,
    "type" integer NOT NULL,
    "name" nvarchar NOT NULL,
    "ref" nvarchar,
    "description" nvarchar,
    "condition" blob,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBDevice" (
    "id" integer NOT NULL,
    "nodeId" integer NOT NULL,
    "guid" nvarchar,
    "devType" nvarchar,
    "address" nvarchar,
    "login" blob,
    "serialNo" nvarchar,
    "checkTime" datetime NOT NULL,
    "validTime" datetime NOT NULL,
    "comment" nvarchar,
    "status" integer NOT NULL,
    "ext" blob,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBDirectory" (
    "id" integer NOT NULL,
    "nodeId" integer NOT NULL,
    "comment" nvarchar,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBNode" (
    "id" integer NOT NULL,
    "type" integer NOT NULL,
    "parentId" integer NOT NULL,
    "parentType" integer NOT NULL,
    "name" nvarchar,
    "createTime" datetime NOT NULL,
    "updateTime" datetime NOT NULL,
    "ownerId" integer NOT NULL,
    "orderNo" integer NOT NULL,
    "visibility" blob,
    "stringId" integer NOT NULL,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBPermit" (
    "id" integer NOT NULL,
    "PermissionTitle" nvarchar,
    "PermissionConstantName" nvarchar,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBRole" (
    "id" integer NOT NULL,
    "nodeId" integer NOT NULL,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBRolePermit" (
    "id" integer NOT NULL,
    "RoleID" integer NOT NULL,
    "PermissionID" integer NOT NULL,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBStringRes" (
    "id" integer NOT NULL,
    "lcid" integer NOT NULL,
    "text" nvarchar,
    PRIMARY KEY ("id", "lcid")
);
CREATE TABLE "TBSystemSetting" (
    "id" integer NOT NULL,
    "identifier" integer NOT NULL,
    "baseTemp" real NOT NULL,
    "interval" real NOT NULL,
    "timeMode" integer NOT NULL,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBTerminal" (
    "id" integer NOT NULL,
    "benchId" integer NOT NULL,
    "chId" integer NOT NULL,
    "terminalNo" nvarchar,
    "terminalName" nvarchar,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBTest" (
    "id" integer NOT NULL,
    "nodeId" integer NOT NULL,
    "status" integer NOT NULL,
    "category" nvarchar,
    "productName" nvarchar,
    "productType" nvarchar,
    "productCategory" nvarchar,
    "sampleNo" nvarchar,
    "productNo" nvarchar,
    "fileNo" nvarchar,
    "projectNo" nvarchar,
    "tester" nvarchar,
    "confirmor" nvarchar,
    "startTime" datetime NOT NULL,
    "endTime" datetime NOT NULL,
    "comment" nvarchar,
    "interval" real NOT NULL,
    "ext01" nvarchar,
    "ext02" nvarchar,
    "ext03" nvarchar,
    "ext04" nvarchar,
    "ext05" nvarchar,
    "groups" blob,
    "setting" blob,
    "productMark" nvarchar,
    "clientCompanyName" nvarchar,
    "makerName" nvarchar,
    "testCategory" nvarchar,
    "sampleSource" nvarchar,
    "sampleNum" nvarchar,
    "sampleDate" datetime NOT NULL,
    "productDate" datetime NOT NULL,
    "sampleGotDate" datetime NOT NULL,
    "sampleStatus" nvarchar,
    "samplePlan" nvarchar,
    "testRule" nvarchar,
    "testLocation" nvarchar,
    "reportNo" nvarchar,
    "ambientTemperture" nvarchar,
    "ambientHumidity" nvarchar,
    "InnerName" nvarchar,
    "ClassName" nvarchar,
    "DeviceIDs" nvarchar,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBUser" (
    "id" integer NOT NULL,
    "nodeId" integer NOT NULL,
    "FullName" nvarchar,
    "Password" blob,
    "Email" nvarchar,
    "IsSuperAdmin" bit NOT NULL,
    "ExtData" nvarchar,
    PRIMARY KEY ("id")
);
CREATE TABLE "TBUserRole" (
    "id" integer NOT NULL,
    "UserID" integer NOT NULL,
    "RoleID" integer NOT NULL,
    PRIMARY KEY ("id")
);
