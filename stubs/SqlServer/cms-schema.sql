-- SQL Server replacement: the CMS tables that the content queries and the content loader stand-in
-- read, in their plainest form. GUID columns compare without regard to case.
CREATE TABLE tblContentType (pkID int PRIMARY KEY, [Name] nvarchar(255) NOT NULL, Base nvarchar(50));
CREATE TABLE tblContent (pkID int PRIMARY KEY, ContentGUID uniqueidentifier COLLATE NOCASE NOT NULL UNIQUE, fkContentTypeID int NOT NULL REFERENCES tblContentType (pkID), Deleted bit NOT NULL DEFAULT 0);
CREATE TABLE tblLanguageBranch (pkID int PRIMARY KEY, LanguageID nchar(17) NOT NULL);
CREATE TABLE tblContentLanguage (fkContentID int NOT NULL REFERENCES tblContent (pkID), fkLanguageBranchID int NOT NULL REFERENCES tblLanguageBranch (pkID), [Status] int NOT NULL);
-- One row per property of a content item in one language; Type is the PropertyDataType number.
CREATE TABLE tblContentProperty (fkContentID int NOT NULL REFERENCES tblContent (pkID), fkLanguageBranchID int NOT NULL REFERENCES tblLanguageBranch (pkID), [Name] nvarchar(255) NOT NULL, [Type] int NOT NULL, [Value] nvarchar(4000));
