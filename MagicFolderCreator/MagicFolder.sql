-- The tables and columns that MagicFolder's SQL uses.
-- GlobalID.Type: 3 topic, 4 magic folder, 6 file, 7 web page, 20 folder path.
-- LocalID is the row of the path in FileTable, FolderTable or WebPage; null for folders and topics.
CREATE TABLE GlobalID (
    GlobalID BIGINT IDENTITY(1,1) PRIMARY KEY,
    LocalID BIGINT NULL,
    Type TINYINT NOT NULL,
    Value NVARCHAR(1000) NULL,
    LastAccess DATETIME NULL
);

-- Links one GlobalID (From) to another (To): a magic folder to its topics, itself and its items.
CREATE TABLE Network (
    FromGlobalID BIGINT NOT NULL,
    ToGlobalID BIGINT NOT NULL
);

CREATE TABLE FileTable (
    LocalID BIGINT IDENTITY(1,1) PRIMARY KEY,
    Path NVARCHAR(1000) NOT NULL,
    Description NVARCHAR(1000) NULL,
    LastAccess DATETIME NULL
);

CREATE TABLE FolderTable (
    LocalID BIGINT IDENTITY(1,1) PRIMARY KEY,
    Path NVARCHAR(1000) NOT NULL,
    Description NVARCHAR(1000) NULL,
    LastAccess DATETIME NULL
);

CREATE TABLE WebPage (
    LocalID BIGINT IDENTITY(1,1) PRIMARY KEY,
    URL NVARCHAR(1000) NOT NULL,
    Title NVARCHAR(1000) NULL,
    LastAccess DATETIME NULL
);

CREATE TABLE UserTable (
    UserID INT NOT NULL PRIMARY KEY,
    Email NVARCHAR(255) NOT NULL,
    FirstName NVARCHAR(100) NULL,
    LastName NVARCHAR(100) NULL
);
