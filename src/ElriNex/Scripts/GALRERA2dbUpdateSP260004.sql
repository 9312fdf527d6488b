-- Schema update to 2.6.0.004: records the version it brings.
UPDATE Misc SET Description = '2.6.0.004' WHERE Name = 'Version'
GO
