CREATE TABLE Logs (id int, fname nvarchar(50), lname nvarchar(50), title nvarchar(100), entry nvarchar(400));
INSERT INTO Logs VALUES (1, 'John', 'Doe', 'Server restart', 'Restarted the web server after patching.');
INSERT INTO Logs VALUES (2, 'Jane', 'Doe', 'Backup check', 'Checked the nightly backup.');
INSERT INTO Logs VALUES (3, 'Ann', 'Smith', 'Disk space', 'Cleared old files from the data drive.');
GO
CREATE PROCEDURE get_logs @lname nvarchar(50) AS
SELECT * FROM Logs WHERE lname = @lname;
GO
