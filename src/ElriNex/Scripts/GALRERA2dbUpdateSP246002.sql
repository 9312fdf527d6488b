-- Schema update to 2.4.6.002: records the version it brings.
UPDATE Misc SET Description = '2.4.6.002' WHERE Name = 'Version'
GO
