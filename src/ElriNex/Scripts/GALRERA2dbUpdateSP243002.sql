-- Schema update to 2.4.3.002: records the version it brings.
UPDATE Misc SET Description = '2.4.3.002' WHERE Name = 'Version'
GO
