-- Stand-in for the attendance database (SQL Server in production), for MariaDB: the database,
-- the login that src/App.config uses, the tables and the stored procedures that the service
-- calls through the SQL Server stand-in (stubs/StandIns). It may be loaded again: tables and
-- rows are kept, procedures are made anew.
CREATE DATABASE IF NOT EXISTS attendance;
CREATE USER IF NOT EXISTS 'attendance'@'localhost' IDENTIFIED BY 'attendance-stand-in';
CREATE USER IF NOT EXISTS 'attendance'@'127.0.0.1' IDENTIFIED BY 'attendance-stand-in';
GRANT ALL PRIVILEGES ON attendance.* TO 'attendance'@'localhost';
GRANT ALL PRIVILEGES ON attendance.* TO 'attendance'@'127.0.0.1';
USE attendance;

CREATE TABLE IF NOT EXISTS PolicyConfiguration (
  Id INT PRIMARY KEY,
  DataProcessDate DATETIME NULL,
  ApproFolderPath VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS BiostarAPI (
  APIID INT AUTO_INCREMENT PRIMARY KEY,
  APIURL VARCHAR(500) NOT NULL,
  BiostarUsername VARCHAR(100) NOT NULL,
  BiostarPassword VARCHAR(100) NOT NULL,
  Createdby VARCHAR(100) NULL,
  isMainAPI INT NOT NULL
);
-- What the attendance side marks for each policy: the users to block or unblock.
CREATE TABLE IF NOT EXISTS EmployeeBlockingList (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  PolicyType VARCHAR(10) NOT NULL,
  ShiftID INT NOT NULL DEFAULT 0,
  isNightShift INT NOT NULL DEFAULT 0,
  EmployeeCode VARCHAR(500) NULL
);
-- The shifts that take part in blocking (flag 'B') or unblocking (flag 'UB').
CREATE TABLE IF NOT EXISTS ShiftPolicy (
  Shift_Id INT NOT NULL,
  Flag VARCHAR(2) NOT NULL,
  NightShift VARCHAR(3) NOT NULL DEFAULT 'No',
  PRIMARY KEY (Shift_Id, Flag)
);
-- The batches the service has sent to the access-control server.
CREATE TABLE IF NOT EXISTS EmployeeBlockingDetails (
  tag VARCHAR(10) NOT NULL,
  EmployeeCode VARCHAR(500) NOT NULL,
  UpdatedOn DATETIME NOT NULL,
  PRIMARY KEY (tag, EmployeeCode)
);
CREATE TABLE IF NOT EXISTS ImportDataLevel (
  Id INT PRIMARY KEY,
  LevelName VARCHAR(200) NULL,
  Designation VARCHAR(200) NULL,
  LogID VARCHAR(20) NULL
);
CREATE TABLE IF NOT EXISTS Levels (
  LevelId INT AUTO_INCREMENT PRIMARY KEY,
  LevelName VARCHAR(200) NOT NULL,
  ParentId INT NULL
);
-- One employee table for the user import and the employee-master CSV import.
CREATE TABLE IF NOT EXISTS Employee (
  Employee_Code_Id VARCHAR(50) PRIMARY KEY,
  EmployeeName VARCHAR(200) NOT NULL,
  EmailId VARCHAR(200) NULL,
  PhoneNumber VARCHAR(50) NULL,
  MobileNumber VARCHAR(50) NULL,
  Gender VARCHAR(20) NULL,
  DateOfBirth VARCHAR(50) NULL,
  DateOfJoining VARCHAR(50) NULL,
  Designation VARCHAR(200) NULL,
  DepartmentName VARCHAR(200) NULL,
  ManagerEmployeeNumber VARCHAR(50) NULL,
  CompanyCode VARCHAR(50) NULL,
  SwipeCardNo VARCHAR(50) NULL,
  EmployeeStatus VARCHAR(20) NULL,
  LevelId INT NULL
);
CREATE TABLE IF NOT EXISTS ImportMasterDataStage (
  Employee_Code VARCHAR(50) NOT NULL,
  Emp_FirstName VARCHAR(200) NULL,
  Email_Id VARCHAR(200) NULL,
  Phone_Number VARCHAR(50) NULL,
  Mobile_Number VARCHAR(50) NULL,
  Gender VARCHAR(20) NULL,
  DateOfBirth VARCHAR(50) NULL,
  DateOfJoining VARCHAR(50) NULL,
  SwipeCardNo VARCHAR(50) NULL,
  Designation VARCHAR(200) NULL,
  Employee_Status VARCHAR(20) NULL,
  Level1 VARCHAR(200) NULL,
  Level2 VARCHAR(200) NULL,
  Level3 VARCHAR(200) NULL,
  Level1Id INT NULL,
  Level2Id INT NULL,
  Level3Id INT NULL,
  IsNew INT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS EmployeeErrorLog (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  EmployeeCode VARCHAR(50) NULL,
  ErrorMessage TEXT NULL,
  LoggedOn DATETIME NOT NULL
);
CREATE TABLE IF NOT EXISTS ImportLog (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  RowsCount INT NULL,
  DataName VARCHAR(100) NULL,
  FilePath VARCHAR(1000) NULL,
  ModifiedDate DATETIME NULL,
  CreationDate DATETIME NULL,
  ImportedOn DATETIME NOT NULL
);
-- The rows of the last employee-master import that were not imported.
CREATE TABLE IF NOT EXISTS ImportErrorRows (
  Employeeid VARCHAR(50) NULL,
  Errormsg VARCHAR(500) NULL
);
CREATE TABLE IF NOT EXISTS ServiceErrorLog (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  EmployeeId VARCHAR(500) NULL,
  ErrorMessage TEXT NULL,
  LoggedOn DATETIME NOT NULL
);

-- Settings: the configuration row, and the access-control servers of stubs/StandIns on this
-- machine (the main one, then a secondary one).
INSERT IGNORE INTO PolicyConfiguration (Id, DataProcessDate, ApproFolderPath) VALUES (1, NULL, NULL);
INSERT INTO BiostarAPI (APIURL, BiostarUsername, BiostarPassword, Createdby, isMainAPI)
  SELECT 'http://127.0.0.1:18801/api/', 'admin', 'main-stand-in', 'setup', 1 FROM DUAL
  WHERE NOT EXISTS (SELECT 1 FROM BiostarAPI);
INSERT INTO BiostarAPI (APIURL, BiostarUsername, BiostarPassword, Createdby, isMainAPI)
  SELECT 'http://127.0.0.1:18802/api/', 'admin', 'secondary-stand-in', 'setup', 0 FROM DUAL
  WHERE (SELECT COUNT(*) FROM BiostarAPI) = 1;

DELIMITER //

-- ExtractValue returns the text of an element with XML's escapes left in: this undoes them.
DROP FUNCTION IF EXISTS XmlValue //
CREATE FUNCTION XmlValue(xml LONGTEXT, path VARCHAR(200)) RETURNS TEXT DETERMINISTIC
  RETURN REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(ExtractValue(xml, path),
    '&lt;', '<'), '&gt;', '>'), '&quot;', '"'), '&apos;', ''''), '&amp;', '&') //

DROP PROCEDURE IF EXISTS Proc_Ta_GetPolicyConfigurationDetails //
CREATE PROCEDURE Proc_Ta_GetPolicyConfigurationDetails()
BEGIN
  SELECT p.DataProcessDate, p.ApproFolderPath FROM PolicyConfiguration p ORDER BY p.Id LIMIT 1;
END //

DROP PROCEDURE IF EXISTS Proc_TA_BiostarAPI //
CREATE PROCEDURE Proc_TA_BiostarAPI(tag VARCHAR(10), APIID VARCHAR(20), APIURL VARCHAR(500),
  BiostarUsername VARCHAR(100), BiostarPassword VARCHAR(100), Createdby VARCHAR(100), isMainAPI VARCHAR(10))
BEGIN
  IF tag = 'S' THEN
    SELECT a.APIID, a.APIURL, a.BiostarUsername, a.BiostarPassword
    FROM BiostarAPI a WHERE a.isMainAPI = isMainAPI ORDER BY a.APIID;
  END IF;
END //

DROP PROCEDURE IF EXISTS Proc_Ta_GetEmployeeDetailsForBlockingNew //
CREATE PROCEDURE Proc_Ta_GetEmployeeDetailsForBlockingNew(PolicyType VARCHAR(10), ShiftID INT, isNightShift INT)
BEGIN
  SELECT b.EmployeeCode FROM EmployeeBlockingList b
  WHERE b.PolicyType = PolicyType AND b.ShiftID = ShiftID AND b.isNightShift = isNightShift ORDER BY b.Id;
END //

DROP PROCEDURE IF EXISTS Proc_TA_GetShiftDetails_Blocking_Unblocking //
CREATE PROCEDURE Proc_TA_GetShiftDetails_Blocking_Unblocking(flag VARCHAR(2))
BEGIN
  SELECT s.Shift_Id, s.NightShift FROM ShiftPolicy s WHERE s.Flag = flag ORDER BY s.Shift_Id;
END //

-- TableXML is a DataSet's XML: one element a row, each with an EmployeeCode element.
DROP PROCEDURE IF EXISTS Proc_Ta_SaveorupdateEmployeedetails //
CREATE PROCEDURE Proc_Ta_SaveorupdateEmployeedetails(tag VARCHAR(10), TableXML LONGTEXT)
BEGIN
  DECLARE total INT DEFAULT ExtractValue(TableXML, 'count(/*/*)');
  DECLARE i INT DEFAULT 1;
  WHILE i <= total DO
    INSERT INTO EmployeeBlockingDetails (tag, EmployeeCode, UpdatedOn)
      VALUES (tag, XmlValue(TableXML, CONCAT('/*/*[', i, ']/EmployeeCode')), NOW())
      ON DUPLICATE KEY UPDATE UpdatedOn = NOW();
    SET i = i + 1;
  END WHILE;
END //

DROP PROCEDURE IF EXISTS Proc_TA_ImportDataLevel //
CREATE PROCEDURE Proc_TA_ImportDataLevel()
BEGIN
  SELECT d.LevelName, d.Designation, d.LogID FROM ImportDataLevel d ORDER BY d.Id LIMIT 1;
END //

DROP PROCEDURE IF EXISTS Proc_TA_UpdateAPIEmployeeLogs //
CREATE PROCEDURE Proc_TA_UpdateAPIEmployeeLogs(LogID VARCHAR(20))
BEGIN
  UPDATE ImportDataLevel d SET d.LogID = LogID;
END //

DROP PROCEDURE IF EXISTS Proc_TA_AllActiveEmployees //
CREATE PROCEDURE Proc_TA_AllActiveEmployees()
BEGIN
  SELECT e.Employee_Code_Id FROM Employee e WHERE COALESCE(e.EmployeeStatus, '') NOT IN ('0', 'Inactive');
END //

DROP PROCEDURE IF EXISTS Proc_Ta_EmployeeErrorLog //
CREATE PROCEDURE Proc_Ta_EmployeeErrorLog(EmployeeCode VARCHAR(50), `Error` TEXT)
BEGIN
  INSERT INTO EmployeeErrorLog (EmployeeCode, ErrorMessage, LoggedOn) VALUES (EmployeeCode, `Error`, NOW());
END //

-- Stages one employee read from the access-control server; the four procedures below take it
-- from there.
DROP PROCEDURE IF EXISTS Proc_TA_InsertImportMasterData //
CREATE PROCEDURE Proc_TA_InsertImportMasterData(Emp_FirstName VARCHAR(200), Emp_MiddleName VARCHAR(200),
  Emp_LastName VARCHAR(200), Father_Name VARCHAR(200), Mother_Name VARCHAR(200), DateOfBirth VARCHAR(50),
  DateOfBirth_Record VARCHAR(50), Blood_Group VARCHAR(20), Email_Id VARCHAR(200), Contact_Address VARCHAR(500),
  Permanent_Address VARCHAR(500), Phone_Number VARCHAR(50), Mobile_Number VARCHAR(50), Gender VARCHAR(20),
  Marital_Status VARCHAR(20), Nationality VARCHAR(100), Religion VARCHAR(100), Personal_EmailID VARCHAR(200),
  Passport_No VARCHAR(50), Passport_ExpiryDate VARCHAR(50), Visa_No VARCHAR(50), Visa_ExpiryDate VARCHAR(50),
  Employee_Code VARCHAR(50), DateOfJoining VARCHAR(50), Qualification_joiningtime VARCHAR(200),
  Qualification_Employement VARCHAR(200), OutDoorJob VARCHAR(10), CompOff_Eligible VARCHAR(10),
  OT_Eligible VARCHAR(10), ESI_Eligible VARCHAR(10), PF_Eligible VARCHAR(10), Report_Exclude VARCHAR(10),
  Employee_Status VARCHAR(20), SwipeCardNo VARCHAR(50), IsDeleted VARCHAR(10), Hostel VARCHAR(10),
  Designation VARCHAR(200), Grade VARCHAR(50), GradeNo VARCHAR(10), EmployeeType VARCHAR(50),
  EmployeeCategory VARCHAR(50), BasicSalary VARCHAR(20), Level1 VARCHAR(200), Level2 VARCHAR(200),
  Level3 VARCHAR(200), Level4 VARCHAR(200), Level5 VARCHAR(200), Level6 VARCHAR(200), Level7 VARCHAR(200),
  Level8 VARCHAR(200), Level9 VARCHAR(200), Level10 VARCHAR(200))
BEGIN
  INSERT INTO ImportMasterDataStage (Employee_Code, Emp_FirstName, Email_Id, Phone_Number, Mobile_Number,
    Gender, DateOfBirth, DateOfJoining, SwipeCardNo, Designation, Employee_Status, Level1, Level2, Level3)
  VALUES (Employee_Code, Emp_FirstName, Email_Id, Phone_Number, Mobile_Number,
    Gender, DateOfBirth, DateOfJoining, SwipeCardNo, Designation, Employee_Status, Level1, Level2, Level3);
END //

DROP PROCEDURE IF EXISTS Proc_TA_InsertMasterDataLevelsParent //
CREATE PROCEDURE Proc_TA_InsertMasterDataLevelsParent()
BEGIN
  INSERT INTO Levels (LevelName, ParentId)
  SELECT DISTINCT s.Level1, NULL FROM ImportMasterDataStage s
  WHERE COALESCE(s.Level1, '') <> ''
    AND NOT EXISTS (SELECT 1 FROM Levels l WHERE l.ParentId IS NULL AND l.LevelName = s.Level1);
END //

DROP PROCEDURE IF EXISTS Proc_TA_UpdateMasterDataLevelsParent //
CREATE PROCEDURE Proc_TA_UpdateMasterDataLevelsParent()
BEGIN
  UPDATE ImportMasterDataStage s JOIN Levels l ON l.ParentId IS NULL AND l.LevelName = s.Level1
  SET s.Level1Id = l.LevelId;
END //

DROP PROCEDURE IF EXISTS Proc_TA_InsertMasterData //
CREATE PROCEDURE Proc_TA_InsertMasterData(ApplnMode BIT)
BEGIN
  UPDATE ImportMasterDataStage s
  SET s.IsNew = NOT EXISTS (SELECT 1 FROM Employee e WHERE e.Employee_Code_Id = s.Employee_Code);
  INSERT INTO Employee (Employee_Code_Id, EmployeeName, EmailId, PhoneNumber, MobileNumber, Gender,
    DateOfBirth, DateOfJoining, Designation, SwipeCardNo, EmployeeStatus)
  SELECT s.Employee_Code, s.Emp_FirstName, s.Email_Id, s.Phone_Number, s.Mobile_Number, s.Gender,
    s.DateOfBirth, s.DateOfJoining, s.Designation, s.SwipeCardNo, s.Employee_Status
  FROM ImportMasterDataStage s WHERE s.IsNew = 1;
END //

DROP PROCEDURE IF EXISTS Proc_TA_CreateUpdateMasterDataLevelsChild //
CREATE PROCEDURE Proc_TA_CreateUpdateMasterDataLevelsChild(ApplnMode BIT)
BEGIN
  INSERT INTO Levels (LevelName, ParentId)
  SELECT DISTINCT s.Level2, s.Level1Id FROM ImportMasterDataStage s
  WHERE COALESCE(s.Level2, '') <> '' AND s.Level1Id IS NOT NULL
    AND NOT EXISTS (SELECT 1 FROM Levels l WHERE l.ParentId = s.Level1Id AND l.LevelName = s.Level2);
  UPDATE ImportMasterDataStage s JOIN Levels l ON l.ParentId = s.Level1Id AND l.LevelName = s.Level2
  SET s.Level2Id = l.LevelId;
  INSERT INTO Levels (LevelName, ParentId)
  SELECT DISTINCT s.Level3, s.Level2Id FROM ImportMasterDataStage s
  WHERE COALESCE(s.Level3, '') <> '' AND s.Level2Id IS NOT NULL
    AND NOT EXISTS (SELECT 1 FROM Levels l WHERE l.ParentId = s.Level2Id AND l.LevelName = s.Level3);
  UPDATE ImportMasterDataStage s JOIN Levels l ON l.ParentId = s.Level2Id AND l.LevelName = s.Level3
  SET s.Level3Id = l.LevelId;
  UPDATE Employee e JOIN ImportMasterDataStage s ON s.Employee_Code = e.Employee_Code_Id AND s.IsNew = 1
  SET e.LevelId = COALESCE(s.Level3Id, s.Level2Id, s.Level1Id);
  DELETE FROM ImportMasterDataStage;
END //

-- Data is the CSV as a DataSet's XML: EmployeeDs, one Employeetbl element a row, one element a
-- column named as in the CSV's header.
DROP PROCEDURE IF EXISTS Proc_TA_ImportEmployeeMaster_Quavilor //
CREATE PROCEDURE Proc_TA_ImportEmployeeMaster_Quavilor(`Data` LONGTEXT)
BEGIN
  DECLARE total INT DEFAULT ExtractValue(`Data`, 'count(/EmployeeDs/Employeetbl)');
  DECLARE i INT DEFAULT 1;
  DECLARE row_path VARCHAR(100);
  DECLARE employee_number, employee_name VARCHAR(200);
  WHILE i <= total DO
    SET row_path = CONCAT('/EmployeeDs/Employeetbl[', i, ']/');
    SET employee_number = TRIM(XmlValue(`Data`, CONCAT(row_path, 'EmployeeNumber')));
    SET employee_name = TRIM(XmlValue(`Data`, CONCAT(row_path, 'EmployeeName')));
    IF employee_number = '' OR employee_name = '' THEN
      INSERT INTO ImportErrorRows (Employeeid, Errormsg)
        VALUES (employee_number, 'EmployeeNumber and EmployeeName are required');
    ELSE
      INSERT INTO Employee (Employee_Code_Id, EmployeeName, DepartmentName, Designation, ManagerEmployeeNumber,
        EmailId, PhoneNumber, Gender, DateOfJoining, DateOfBirth, EmployeeStatus, CompanyCode)
      VALUES (employee_number, employee_name,
        XmlValue(`Data`, CONCAT(row_path, 'DepartmentName')),
        XmlValue(`Data`, CONCAT(row_path, 'PositionName')),
        XmlValue(`Data`, CONCAT(row_path, 'ManagerEmployeeNumber')),
        XmlValue(`Data`, CONCAT(row_path, 'EmailID')),
        XmlValue(`Data`, CONCAT(row_path, 'Phonenumber')),
        XmlValue(`Data`, CONCAT(row_path, 'Gender')),
        XmlValue(`Data`, CONCAT(row_path, 'DateofJoin')),
        XmlValue(`Data`, CONCAT(row_path, 'DateofBirth')),
        XmlValue(`Data`, CONCAT(row_path, 'EmployeeStatus')),
        XmlValue(`Data`, CONCAT(row_path, 'CompanyCode')))
      ON DUPLICATE KEY UPDATE EmployeeName = VALUES(EmployeeName), DepartmentName = VALUES(DepartmentName),
        Designation = VALUES(Designation), ManagerEmployeeNumber = VALUES(ManagerEmployeeNumber),
        EmailId = VALUES(EmailId), PhoneNumber = VALUES(PhoneNumber), Gender = VALUES(Gender),
        DateOfJoining = VALUES(DateOfJoining), DateOfBirth = VALUES(DateOfBirth),
        EmployeeStatus = VALUES(EmployeeStatus), CompanyCode = VALUES(CompanyCode);
    END IF;
    SET i = i + 1;
  END WHILE;
END //

DROP PROCEDURE IF EXISTS Proc_TA_UpdateLastEventofImport_Quavilor //
CREATE PROCEDURE Proc_TA_UpdateLastEventofImport_Quavilor(RowsCount VARCHAR(20), DataName VARCHAR(100),
  filepath VARCHAR(1000), modifiedDate DATETIME, CreationDate DATETIME)
BEGIN
  INSERT INTO ImportLog (RowsCount, DataName, FilePath, ModifiedDate, CreationDate, ImportedOn)
    VALUES (CAST(RowsCount AS INT), DataName, filepath, modifiedDate, CreationDate, NOW());
  SELECT r.Employeeid, r.Errormsg FROM ImportErrorRows r;
  DELETE FROM ImportErrorRows;
END //

DROP PROCEDURE IF EXISTS Proc_TA_CheckFileUpdatedorNot //
CREATE PROCEDURE Proc_TA_CheckFileUpdatedorNot(PathwithFileName VARCHAR(1000), CreationDate DATETIME, modifiedDate DATETIME)
BEGIN
  SELECT IF(EXISTS (SELECT 1 FROM ImportLog l WHERE l.FilePath = PathwithFileName
    AND l.CreationDate = CreationDate AND l.ModifiedDate = modifiedDate), 'No', 'Yes') AS FileUpdated;
END //

DROP PROCEDURE IF EXISTS Proc_TA_ErrorsOfWindowsService_Elbedex //
CREATE PROCEDURE Proc_TA_ErrorsOfWindowsService_Elbedex(EmployeeId VARCHAR(500), Erormsg TEXT)
BEGIN
  INSERT INTO ServiceErrorLog (EmployeeId, ErrorMessage, LoggedOn) VALUES (EmployeeId, Erormsg, NOW());
END //

DELIMITER ;
