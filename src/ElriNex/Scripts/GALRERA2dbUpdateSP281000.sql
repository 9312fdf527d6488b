-- Schema update to 2.8.1.000: records the version it brings.
UPDATE Misc SET Description = '2.8.1.000' WHERE Name = 'Version'
GO
