-- Schema update to 2.4.7.005: records the version it brings.
UPDATE Misc SET Description = '2.4.7.005' WHERE Name = 'Version'
GO
