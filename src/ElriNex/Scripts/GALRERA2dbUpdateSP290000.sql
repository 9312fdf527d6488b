-- Schema update to 2.9.0.000: records the version it brings.
UPDATE Misc SET Description = '2.9.0.000' WHERE Name = 'Version'
GO
