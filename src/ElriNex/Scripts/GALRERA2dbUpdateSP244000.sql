-- Schema update to 2.4.4.000: records the version it brings.
UPDATE Misc SET Description = '2.4.4.000' WHERE Name = 'Version'
GO
