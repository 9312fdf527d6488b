-- Base localization (RU): records the language in Misc row LanguageUpdate.
DELETE FROM Misc WHERE Name = 'LanguageUpdate'
GO
INSERT INTO Misc (Name, Description) VALUES ('LanguageUpdate', 'RU')
GO
