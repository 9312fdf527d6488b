-- Service pack 9 localization (FR): records the language in Misc row LanguageUpdateSP9.
DELETE FROM Misc WHERE Name = 'LanguageUpdateSP9'
GO
INSERT INTO Misc (Name, Description) VALUES ('LanguageUpdateSP9', 'FR')
GO
