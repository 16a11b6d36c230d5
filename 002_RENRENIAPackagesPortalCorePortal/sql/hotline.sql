-- The hotline database: the tables and stored procedures that HotlineEntityDataSource and the
-- setupStore hooks of its subclass call. Runs on SQL Server and on the stand-in in stubs/SqlServer.
CREATE TABLE DEPARTMENTS (ID int NOT NULL PRIMARY KEY, Name nvarchar(100), Level int, InUse bit);
CREATE TABLE USERS (ID int NOT NULL PRIMARY KEY, Name nvarchar(100), DepartmentID int);
CREATE TABLE CATEGORIES (ID int NOT NULL PRIMARY KEY, DepartmentID int, Name nvarchar(100), InUse bit);
CREATE TABLE REQUESTS (ID int NOT NULL PRIMARY KEY, CategoryID int, Content nvarchar(400), Status nvarchar(20));
CREATE TABLE Number_Configs (name nvarchar(50) NOT NULL PRIMARY KEY, value int);
CREATE TABLE PREF_HOTLINE (name nvarchar(50) NOT NULL PRIMARY KEY, value nvarchar(200));
GO
CREATE PROCEDURE Departments_GetList AS
SELECT * FROM DEPARTMENTS ORDER BY ID
GO
CREATE PROCEDURE Departments_FilterByLevel @Level int AS
SELECT * FROM DEPARTMENTS WHERE Level = @Level ORDER BY ID
GO
CREATE PROCEDURE Departments_FilterByUser @UserID int AS
SELECT d.* FROM DEPARTMENTS d INNER JOIN USERS u ON u.DepartmentID = d.ID WHERE u.ID = @UserID
GO
CREATE PROCEDURE Departments_Disable @ID int AS
UPDATE DEPARTMENTS SET InUse = 0 WHERE ID = @ID
GO
CREATE PROCEDURE Users_GetList @DepartmentID int AS
SELECT * FROM USERS WHERE DepartmentID = @DepartmentID ORDER BY ID
GO
CREATE PROCEDURE Categories_GetList AS
SELECT * FROM CATEGORIES ORDER BY ID
GO
CREATE PROCEDURE Categories_FilterByDepartment @DepartmentID int AS
SELECT * FROM CATEGORIES WHERE DepartmentID = @DepartmentID ORDER BY ID
GO
CREATE PROCEDURE Categories_Add @DepartmentID int, @Name nvarchar(100) AS
INSERT INTO CATEGORIES (ID, DepartmentID, Name, InUse)
SELECT COALESCE(MAX(ID), 0) + 1, @DepartmentID, @Name, 1 FROM CATEGORIES
GO
CREATE PROCEDURE Categories_UpdateUsage @DepartmentID int, @ID int, @InUse bit AS
UPDATE CATEGORIES SET InUse = @InUse WHERE ID = @ID AND DepartmentID = @DepartmentID
GO
CREATE PROCEDURE Categories_Delete @ID int AS
DELETE FROM CATEGORIES WHERE ID = @ID
GO
CREATE PROCEDURE Requests_GetList AS
SELECT * FROM REQUESTS ORDER BY ID
GO
CREATE PROCEDURE Requests_UpdateStatus @ID int, @Status nvarchar(20) AS
UPDATE REQUESTS SET Status = @Status WHERE ID = @ID
GO
