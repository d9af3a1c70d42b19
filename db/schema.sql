-- ExamManagerLib 的数据库（MariaDB 版，代替产品的 SQL Server 库）：表、触发器、基础数据。
-- db/start.sh 载入本文件，再载入 procedures.sql。

-- 题库分类
CREATE TABLE Exam_QuestionType (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  QuestionTypeName VARCHAR(400),
  ParentID BIGINT NOT NULL DEFAULT 0,
  Layer INT,
  OrderID INT,
  AncestorID VARCHAR(1000) NOT NULL DEFAULT '',
  OrderStr VARCHAR(1000),
  DepartmentID BIGINT NULL,
  CreateUserID BIGINT,
  UpdateUserID BIGINT,
  UpdateTime DATETIME
);

-- 试卷分类
CREATE TABLE Exam_TestPaperType (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  TestPaperTypeName VARCHAR(400),
  ParentID BIGINT NOT NULL DEFAULT 0,
  Layer INT,
  OrderID INT,
  AncestorID VARCHAR(1000) NOT NULL DEFAULT '',
  OrderStr VARCHAR(1000),
  DepartmentID BIGINT NULL,
  CreateUserID BIGINT,
  UpdateUserID BIGINT,
  UpdateTime DATETIME
);

-- 分类的 AncestorID（'' 为顶级，否则父的 AncestorID + '|' + ParentID）与 OrderStr（父的 OrderStr + 补零的 OrderID）
DELIMITER //
CREATE TRIGGER Exam_QuestionType_Path BEFORE INSERT ON Exam_QuestionType FOR EACH ROW
BEGIN
  DECLARE pa VARCHAR(1000) DEFAULT NULL;
  DECLARE po VARCHAR(1000) DEFAULT '';
  SELECT AncestorID, IFNULL(OrderStr, '') INTO pa, po FROM Exam_QuestionType WHERE ID = NEW.ParentID;
  SET NEW.AncestorID = IF(pa IS NULL, '', CONCAT(pa, '|', NEW.ParentID));
  SET NEW.OrderStr = CONCAT(po, LPAD(IFNULL(NEW.OrderID, 0), 6, '0'));
END//
CREATE TRIGGER Exam_TestPaperType_Path BEFORE INSERT ON Exam_TestPaperType FOR EACH ROW
BEGIN
  DECLARE pa VARCHAR(1000) DEFAULT NULL;
  DECLARE po VARCHAR(1000) DEFAULT '';
  SELECT AncestorID, IFNULL(OrderStr, '') INTO pa, po FROM Exam_TestPaperType WHERE ID = NEW.ParentID;
  SET NEW.AncestorID = IF(pa IS NULL, '', CONCAT(pa, '|', NEW.ParentID));
  SET NEW.OrderStr = CONCAT(po, LPAD(IFNULL(NEW.OrderID, 0), 6, '0'));
END//
DELIMITER ;

-- 题目与选项
CREATE TABLE Exam_Question (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  QuestionTypeID BIGINT,
  QuestionKind INT,
  CreateUserID BIGINT,
  OrderID INT,
  KnowledgePoints VARCHAR(200),
  DifficultyLevel VARCHAR(20),
  QuestionContent VARCHAR(8000),
  Answer TEXT,
  TempAnswer TEXT,
  Score DECIMAL(18,2),
  Remark VARCHAR(500),
  QuestionItemCount INT,
  UpdateUserID BIGINT,
  UpdateTime DATETIME
);

CREATE TABLE Exam_QuestionItem (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  QuestionID BIGINT,
  QuestionContent TEXT,
  IsAnswer INT,
  OrderID INT
);

-- 试卷
CREATE TABLE Exam_TestPaper (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  TestPaperName VARCHAR(200),
  TestPaperTypeID BIGINT,
  PaperStatus INT,
  CheckUserID BIGINT,
  DepartmentID BIGINT,
  OrderID INT,
  ExamBeginDate DATETIME,
  ExamEndDate DATETIME NOT NULL,
  CreateTime DATETIME DEFAULT CURRENT_TIMESTAMP,
  QuestionRandom INT,
  QuestionItemRandom INT,
  Testee INT,
  TotalQuestion INT,
  IsLoadRandom INT,
  ExamMaxCount INT,
  SecretScore INT,
  QueryAnswer INT,
  TotalPaperScore DECIMAL(18,2),
  PassScore DECIMAL(18,2),
  PaperType INT,
  PaperDisplayType INT,
  Remark TEXT,
  PaperCount INT DEFAULT 1,
  CourseID BIGINT,
  ExamTime INT,
  CreateUserID BIGINT,
  UpdateUserID BIGINT,
  UpdateTime DATETIME
);

CREATE TABLE Exam_TestPaperContent (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  TestPaperID BIGINT,
  QuestionID BIGINT,
  PaperCountID INT,
  QuestionScore DECIMAL(18,2)
);

CREATE TABLE Exam_TestPaperQuestionKind (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  TestPaperID BIGINT,
  QuestionKind INT,
  Score DECIMAL(18,2),
  OrderID INT,
  Remark VARCHAR(500)
);

CREATE TABLE Exam_TestPaperQuestionMethod (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  TestPaperID BIGINT,
  MethodIndex INT NULL,
  QuestionTypeID BIGINT,
  KnowledgePoints VARCHAR(200),
  DifficultyLevel VARCHAR(20),
  QuestionKind INT,
  QuestionCount INT
);

-- 考生的考试（TestStatus：1 报名 2 已安排 3 考试中 4 阅卷中 5 完成）
CREATE TABLE Exam_UserTestPaper (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  UserID BIGINT,
  TestPaperID BIGINT,
  PaperCountID INT,
  TestCount INT,
  TestStatus INT,
  TotalScore DECIMAL(18,2),
  SubjectiveScore DECIMAL(18,2),
  ObjectiveScore DECIMAL(18,2),
  ExamBeginDate DATETIME,
  ExamEndDate DATETIME,
  PlanExamBeginDate DATETIME,
  PlanExamEndDate DATETIME,
  ExamTime INT DEFAULT 0,
  LastExamDate DATETIME,
  ForceUserId BIGINT NULL,
  CheckUserID BIGINT,
  IsLoadRandom INT
);

CREATE TABLE Exam_UserTestPaperAnswer (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  UserTestPaperID BIGINT,
  TestPaperContentID BIGINT,
  TesterAnswer TEXT,
  TesterScore DECIMAL(18,2),
  IsCorrect INT,
  IsCheck INT,
  IsSuspect INT,
  CheckUserName VARCHAR(100),
  ScoreReason TEXT
);

CREATE TABLE Exam_UserTestPaperLog (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  UserTestPaperID BIGINT,
  BeginDate DATETIME,
  EndDate DATETIME,
  Second INT,
  Status INT,
  LastExamTime INT
);

CREATE TABLE Office_RelateUser (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  RID BIGINT,
  TableName VARCHAR(100),
  RelateID BIGINT,
  TypeID INT,
  CID BIGINT,
  CreateUserID BIGINT
);

-- 宿主系统的表（用户、部门、角色、权限、参数、消息、日志）
CREATE TABLE System_Users (
  UserID BIGINT AUTO_INCREMENT PRIMARY KEY,
  UserName VARCHAR(50),
  DepartmentID VARCHAR(20),
  UserStatus INT DEFAULT 1,
  Account VARCHAR(50) NULL,
  post VARCHAR(50),
  Business VARCHAR(50),
  SalaryLevel VARCHAR(50),
  PostTitle VARCHAR(50),
  CompanyID BIGINT,
  WorkDate DATETIME,
  IsDifficulty INT DEFAULT 0,
  OrderID INT
);

CREATE TABLE System_Department (
  DepartmentID VARCHAR(20) PRIMARY KEY,
  FatherDepartmentID VARCHAR(20) DEFAULT '',
  AncestorID VARCHAR(1000) DEFAULT '|',
  DepartmentName VARCHAR(100),
  AncestorName VARCHAR(1000),
  OrderStr VARCHAR(1000)
);

CREATE TABLE System_ParamValue (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  ParamTypeID INT,
  ParamValueID INT,
  ParamValueName VARCHAR(100),
  ParamValue VARCHAR(50),
  OrderID INT
);

CREATE TABLE System_UserDepartmentManage (UserID BIGINT, DepartmentID VARCHAR(20));
CREATE TABLE System_UserDepartmentRight (UserID BIGINT, DepartmentID VARCHAR(20));
CREATE TABLE System_RoleUser (UserID BIGINT, RoleID BIGINT);
CREATE TABLE System_RoleRight (RoleID BIGINT, MenuID VARCHAR(20), ViewRight VARCHAR(10));
CREATE TABLE System_WakeSetup (ID BIGINT AUTO_INCREMENT PRIMARY KEY, Roles BIGINT, WakeType INT);

CREATE TABLE System_TimeMessage (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  ToUserID BIGINT,
  SendUserID BIGINT,
  Content VARCHAR(1000),
  Location VARCHAR(1000),
  TypeID INT,
  WorkID BIGINT,
  SendDateTime DATETIME,
  WakeDateTime DATETIME,
  BusinessDateTime DATETIME,
  Remark VARCHAR(200)
);

CREATE TABLE System_Company (CompanyID BIGINT PRIMARY KEY, CompanyName VARCHAR(200));

CREATE TABLE System_OperationLog (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  UserID BIGINT,
  Content VARCHAR(2000),
  CreateTime DATETIME
);

CREATE TABLE Wygl_Charge_CalcError (
  ID BIGINT AUTO_INCREMENT PRIMARY KEY,
  UserID BIGINT,
  ChargeItemTypeID VARCHAR(50),
  Content VARCHAR(1000)
);

-- 题型（ParamTypeID 104035）
INSERT INTO System_ParamValue (ParamTypeID, ParamValueID, ParamValueName, ParamValue, OrderID) VALUES
 (104035, 1, '单选题', '1', 1),
 (104035, 2, '多选题', '2', 2),
 (104035, 3, '判断题', '3', 3),
 (104035, 4, '问答题', '4', 4);
