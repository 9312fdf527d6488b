-- Schema update to 2.5.1.001: records the version it brings.
UPDATE Misc SET Description = '2.5.1.001' WHERE Name = 'Version'
GO
