-- The three tables of the RTMS Template Manager database (the one named by Initial Catalog in
-- the connection string). Run once against SQL Server, e.g.: sqlcmd -S SERVER -d SMRTCALDB -i Database.sql

CREATE TABLE Template (
    FilePath     char(265)      NOT NULL PRIMARY KEY,
    Name         char(80)       NOT NULL,
    ModDate      datetime       NOT NULL,
    Size         nvarchar(20)   NOT NULL,
    MinRtms      nvarchar(20)   NOT NULL,
    ChangeLog    nvarchar(max)  NULL,
    PDFLocation  nvarchar(265)  NULL,
    TemplateData varbinary(max) NULL
);

CREATE TABLE RtmsDoc (
    FilePath    char(265)      NOT NULL PRIMARY KEY,
    Name        char(80)       NOT NULL,
    Language    char(20)       NOT NULL,
    Description nvarchar(max)  NOT NULL,
    Size        bigint         NOT NULL,
    DocData     varbinary(max) NULL
);

CREATE TABLE RtmsLinks (
    LinkGuid    char(40)      NOT NULL PRIMARY KEY,
    Name        nvarchar(max) NOT NULL,
    Link        nvarchar(265) NOT NULL,
    Description nvarchar(max) NOT NULL,
    SortData    nvarchar(80)  NULL,
    Path        nvarchar(max) NULL
);
