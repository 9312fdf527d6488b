-- Seed of the stand-in's default database (SQLite dialect): a Version older than every update script.
CREATE TABLE Misc (Name NVARCHAR(50) NOT NULL PRIMARY KEY, Description NVARCHAR(255));
INSERT INTO Misc (Name, Description) VALUES ('Version', '2.3.0.000');
