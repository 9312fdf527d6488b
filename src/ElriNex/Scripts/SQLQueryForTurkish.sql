-- Base localization (TR): records the language in Misc row LanguageUpdate.
DELETE FROM Misc WHERE Name = 'LanguageUpdate'
GO
INSERT INTO Misc (Name, Description) VALUES ('LanguageUpdate', 'TR')
GO
