-- Schema update to 2.5.0.005: records the version it brings.
UPDATE Misc SET Description = '2.5.0.005' WHERE Name = 'Version'
GO
