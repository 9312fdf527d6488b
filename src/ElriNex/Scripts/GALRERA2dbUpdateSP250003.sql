-- Schema update to 2.5.0.003: records the version it brings.
UPDATE Misc SET Description = '2.5.0.003' WHERE Name = 'Version'
GO
