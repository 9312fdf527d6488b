-- Schema update to 2.4.7.008: records the version it brings.
UPDATE Misc SET Description = '2.4.7.008' WHERE Name = 'Version'
GO
