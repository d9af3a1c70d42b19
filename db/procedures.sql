-- ExamManagerLib 调用的存储过程（MariaDB 版）。返回码的过程以 OUT ReturnValue 结尾：100 成功，负数失败。

DELIMITER //

-- 题库分类树：父节点在子节点之前
CREATE PROCEDURE Exam_QuestionType_GetTree(IN DepartmentID BIGINT, IN UserID BIGINT)
BEGIN
  SELECT T.ID, T.QuestionTypeName, T.ParentID, T.Layer, T.OrderID, T.AncestorID, T.DepartmentID
  FROM Exam_QuestionType T
  WHERE IFNULL(DepartmentID, 0) = 0 OR T.DepartmentID = DepartmentID
  ORDER BY T.Layer, T.OrderStr, T.ID;
END//

-- 试卷分类树：父节点在子节点之前
CREATE PROCEDURE Exam_TestPaperType_GetTree(IN DepartmentID BIGINT, IN UserID BIGINT)
BEGIN
  SELECT T.ID, T.TestPaperTypeName, T.ParentID, T.Layer, T.OrderID, T.AncestorID, T.DepartmentID
  FROM Exam_TestPaperType T
  WHERE IFNULL(DepartmentID, 0) = 0 OR T.DepartmentID = DepartmentID
  ORDER BY T.Layer, T.OrderStr, T.ID;
END//

-- 按条件查询用户可见的题目（同 Question.Query(string)：分类可含下级）
CREATE PROCEDURE Exam_Question_Query(IN UserID BIGINT, IN TempDepartmentID BIGINT, IN QuestionTypeID VARCHAR(20),
  IN QuestionKind VARCHAR(20), IN KnowledgePoints VARCHAR(200), IN DifficultyLevel VARCHAR(20))
BEGIN
  DECLARE deps TEXT;
  WITH RECURSIVE Dep AS (
    SELECT CAST(M.DepartmentID AS CHAR(20)) DepartmentID FROM System_UserDepartmentManage M WHERE M.UserID = UserID
    UNION ALL
    SELECT CAST(AA.DepartmentID AS CHAR(20)) FROM System_Department AA
    INNER JOIN Dep D ON AA.FatherDepartmentID = CASE WHEN D.DepartmentID = '0' THEN '' ELSE D.DepartmentID END)
  SELECT CONCAT_WS(',', '0', GROUP_CONCAT(DepartmentID)) INTO deps FROM Dep;
  SELECT A.*, B.QuestionTypeName, L.ParamValueName AS QuestionKindName
  FROM Exam_Question A
  LEFT JOIN Exam_QuestionType B ON A.QuestionTypeID = B.ID
  LEFT JOIN System_ParamValue L ON A.QuestionKind = L.ParamValueID AND L.ParamTypeID = 104035
  WHERE FIND_IN_SET(IFNULL(B.DepartmentID, 0), deps) > 0
    AND (IFNULL(QuestionTypeID, '') IN ('', '0') OR CONCAT(B.AncestorID, '|', B.ID, '|') LIKE CONCAT('%|', QuestionTypeID, '|%'))
    AND (IFNULL(QuestionKind, '') = '' OR A.QuestionKind = QuestionKind)
    AND (IFNULL(KnowledgePoints, '') = '' OR A.KnowledgePoints = KnowledgePoints)
    AND (IFNULL(DifficultyLevel, '') = '' OR A.DifficultyLevel = DifficultyLevel)
  ORDER BY A.OrderID DESC, A.ID DESC;
END//

-- 导入一行表格题目：按分类名、题型名称或编号写入题目及其选项
CREATE PROCEDURE HumanResource_Exam_Question_Import(IN UserID BIGINT, IN QuestionTypeName VARCHAR(8000),
  IN QuestionKind VARCHAR(8000), IN QuestionContent VARCHAR(8000), IN Items VARCHAR(8000), IN Answer VARCHAR(8000),
  IN KnowledgePoints VARCHAR(8000), IN DifficultyLevel VARCHAR(8000), IN Score VARCHAR(8000), OUT ReturnValue INT)
BEGIN
  DECLARE tid, qid BIGINT;
  DECLARE k, n INT DEFAULT 0;
  DECLARE t VARCHAR(8000);
  -- 调用方用 CStrToSqlStr 把单引号加倍了，这里还原
  SET QuestionTypeName = TRIM(REPLACE(QuestionTypeName, '''''', '''')), QuestionKind = TRIM(REPLACE(QuestionKind, '''''', '''')),
      QuestionContent = REPLACE(QuestionContent, '''''', ''''), Items = REPLACE(Items, '''''', ''''),
      Answer = TRIM(REPLACE(IFNULL(Answer, ''), '''''', '''')), KnowledgePoints = REPLACE(KnowledgePoints, '''''', ''''),
      DifficultyLevel = REPLACE(DifficultyLevel, '''''', '''');
  SELECT MIN(T.ID) INTO tid FROM Exam_QuestionType T WHERE T.QuestionTypeName = QuestionTypeName;
  SELECT MIN(P.ParamValueID) INTO k FROM System_ParamValue P
  WHERE P.ParamTypeID = 104035 AND (P.ParamValueName = QuestionKind OR CAST(P.ParamValueID AS CHAR) = QuestionKind);
  IF tid IS NULL OR k IS NULL THEN
    SET ReturnValue = -100;
  ELSE
    INSERT INTO Exam_Question (QuestionTypeID, QuestionKind, CreateUserID, KnowledgePoints, DifficultyLevel,
      QuestionContent, Answer, Score, QuestionItemCount)
    VALUES (tid, k, UserID, NULLIF(KnowledgePoints, ''), NULLIF(DifficultyLevel, ''), QuestionContent,
      IF(k >= 4, NULLIF(Answer, ''), NULL), NULLIF(Score, ''), 0);
    SET qid = LAST_INSERT_ID();
    WHILE Items IS NOT NULL DO
      SET t = TRIM(SUBSTRING_INDEX(Items, '|', 1));
      SET Items = IF(LOCATE('|', Items) > 0, SUBSTRING(Items, LOCATE('|', Items) + 1), NULL);
      IF t <> '' THEN
        INSERT INTO Exam_QuestionItem (QuestionID, QuestionContent, IsAnswer, OrderID)
        VALUES (qid, t, CASE WHEN k IN (1, 2) THEN LOCATE(SUBSTRING('ABCDEFGHIJKLMNOPQRSTUVWXYZ', n + 1, 1), Answer) > 0
                             WHEN k = 3 THEN t = Answer ELSE 0 END, n);
        SET n = n + 1;
      END IF;
    END WHILE;
    UPDATE Exam_Question SET QuestionItemCount = n WHERE ID = qid;
    SET ReturnValue = 100;
  END IF;
END//

-- 按试卷的抽题规则重新随机抽取各套试卷的试题（在调用方事务内运行，不开事务、不返回结果集）
CREATE PROCEDURE HumanResource_Exam_TestPaperContent(IN UserID BIGINT, IN TestPaperID BIGINT, IN TempDepartmentID BIGINT)
BEGIN
  DECLARE deps TEXT;
  DECLARE pc, r, sets, rules, k, n INT DEFAULT 0;
  DECLARE qt BIGINT;
  DECLARE kp VARCHAR(200);
  DECLARE dl VARCHAR(20);
  WITH RECURSIVE Dep AS (
    SELECT CAST(M.DepartmentID AS CHAR(20)) DepartmentID FROM System_UserDepartmentManage M WHERE M.UserID = UserID
    UNION ALL
    SELECT CAST(AA.DepartmentID AS CHAR(20)) FROM System_Department AA
    INNER JOIN Dep D ON AA.FatherDepartmentID = CASE WHEN D.DepartmentID = '0' THEN '' ELSE D.DepartmentID END)
  SELECT CONCAT_WS(',', '0', GROUP_CONCAT(DepartmentID)) INTO deps FROM Dep;
  DELETE FROM Exam_TestPaperContent WHERE Exam_TestPaperContent.TestPaperID = TestPaperID;
  SELECT IFNULL(P.PaperCount, 1) INTO sets FROM Exam_TestPaper P WHERE P.ID = TestPaperID;
  SELECT COUNT(*) INTO rules FROM Exam_TestPaperQuestionMethod R WHERE R.TestPaperID = TestPaperID;
  WHILE pc < sets DO
    SET pc = pc + 1, r = 0;
    WHILE r < rules DO
      SELECT R.QuestionKind, IFNULL(R.QuestionTypeID, 0), R.KnowledgePoints, R.DifficultyLevel, IFNULL(R.QuestionCount, 0)
      INTO k, qt, kp, dl, n
      FROM Exam_TestPaperQuestionMethod R WHERE R.TestPaperID = TestPaperID ORDER BY R.MethodIndex, R.ID LIMIT r, 1;
      INSERT INTO Exam_TestPaperContent (TestPaperID, QuestionID, PaperCountID, QuestionScore)
      SELECT TestPaperID, A.ID, pc, IFNULL((SELECT MIN(C.Score) FROM Exam_TestPaperQuestionKind C
                                            WHERE C.TestPaperID = TestPaperID AND C.QuestionKind = A.QuestionKind), A.Score)
      FROM Exam_Question A LEFT JOIN Exam_QuestionType B ON A.QuestionTypeID = B.ID
      WHERE FIND_IN_SET(IFNULL(B.DepartmentID, 0), deps) > 0 AND A.QuestionKind = k
        AND (qt = 0 OR CONCAT(B.AncestorID, '|', B.ID, '|') LIKE CONCAT('%|', qt, '|%'))
        AND (IFNULL(kp, '') = '' OR A.KnowledgePoints = kp) AND (IFNULL(dl, '') = '' OR A.DifficultyLevel = dl)
        AND NOT EXISTS (SELECT 1 FROM Exam_TestPaperContent E
                        WHERE E.TestPaperID = TestPaperID AND E.PaperCountID = pc AND E.QuestionID = A.ID)
      ORDER BY RAND() LIMIT n;
      SET r = r + 1;
    END WHILE;
  END WHILE;
  UPDATE Exam_TestPaper P SET P.TotalPaperScore = (SELECT IFNULL(SUM(E.QuestionScore), 0) FROM Exam_TestPaperContent E
    WHERE E.TestPaperID = TestPaperID AND E.PaperCountID = 1) WHERE P.ID = TestPaperID;
END//

-- 按条件查询试卷（同 TestPaper.Query(string)：试卷分类可含下级）
CREATE PROCEDURE Exam_TestPaper_Query(IN UserID BIGINT, IN TempDepartmentID BIGINT, IN TestPaperTypeID VARCHAR(20),
  IN TestPaperName VARCHAR(200), IN PaperStatus VARCHAR(20))
BEGIN
  SELECT A.*, B.TestPaperTypeName,
    CASE WHEN A.PaperStatus = 1 THEN '启用' ELSE '停用' END AS PaperStatusName,
    U.UserName AS CheckUserName, D.DepartmentName, D.AncestorName
  FROM Exam_TestPaper A
  LEFT JOIN Exam_TestPaperType B ON A.TestPaperTypeID = B.ID
  LEFT JOIN System_Users U ON A.CheckUserID = U.UserID
  LEFT JOIN System_Department D ON A.DepartmentID = D.DepartmentID
  WHERE (IFNULL(TestPaperTypeID, '') IN ('', '0') OR CONCAT(B.AncestorID, '|', B.ID, '|') LIKE CONCAT('%|', TestPaperTypeID, '|%'))
    AND (IFNULL(TestPaperName, '') = '' OR A.TestPaperName LIKE CONCAT('%', TestPaperName, '%'))
    AND (IFNULL(PaperStatus, '') = '' OR A.PaperStatus = PaperStatus)
  ORDER BY A.OrderID DESC, A.ID DESC;
END//

-- 加载可考的启用试卷（按试卷或按课程）及当前用户的考试记录
CREATE PROCEDURE Exam_TestPaper_ExamLoad(IN Flag VARCHAR(20), IN CourseID BIGINT, IN TestPaperID BIGINT, IN UserID BIGINT)
BEGIN
  SELECT A.*, B.ID AS UID, B.TestStatus, B.ExamBeginDate AS TestBeginTime, B.PlanExamBeginDate, B.PlanExamEndDate
  FROM Exam_TestPaper A
  LEFT JOIN Exam_UserTestPaper B ON A.ID = B.TestPaperID AND B.UserID = UserID
  WHERE A.PaperStatus = 1
    AND ((Flag = 'TestPaper' AND A.ID = TestPaperID) OR (Flag = 'Course' AND A.CourseID = CourseID))
  ORDER BY A.OrderID DESC, A.ID DESC;
END//

-- 更换试卷中的一道题：指定新题（须同题型）或随机换一道同题型同分类的可见题
CREATE PROCEDURE HumanResource_Exam_TestPaperContentAutoChange(IN UserID BIGINT, IN ID BIGINT, IN TempDepartmentID BIGINT,
  IN NewQuestionID BIGINT, OUT ReturnValue INT)
BEGIN
  DECLARE deps TEXT;
  DECLARE pid, tid, nid BIGINT;
  DECLARE pc, k INT;
  SELECT C.TestPaperID, C.PaperCountID, Q.QuestionKind, Q.QuestionTypeID INTO pid, pc, k, tid
  FROM Exam_TestPaperContent C LEFT JOIN Exam_Question Q ON Q.ID = C.QuestionID WHERE C.ID = ID;
  IF IFNULL(NewQuestionID, 0) > 0 THEN
    SET nid = (SELECT Q.ID FROM Exam_Question Q WHERE Q.ID = NewQuestionID AND Q.QuestionKind = k);
  ELSE
    WITH RECURSIVE Dep AS (
      SELECT CAST(M.DepartmentID AS CHAR(20)) DepartmentID FROM System_UserDepartmentManage M WHERE M.UserID = UserID
      UNION ALL
      SELECT CAST(AA.DepartmentID AS CHAR(20)) FROM System_Department AA
      INNER JOIN Dep D ON AA.FatherDepartmentID = CASE WHEN D.DepartmentID = '0' THEN '' ELSE D.DepartmentID END)
    SELECT CONCAT_WS(',', '0', GROUP_CONCAT(DepartmentID)) INTO deps FROM Dep;
    SET nid = (SELECT A.ID FROM Exam_Question A LEFT JOIN Exam_QuestionType B ON A.QuestionTypeID = B.ID
    WHERE FIND_IN_SET(IFNULL(B.DepartmentID, 0), deps) > 0 AND A.QuestionKind = k AND A.QuestionTypeID = tid
      AND NOT EXISTS (SELECT 1 FROM Exam_TestPaperContent E WHERE E.TestPaperID = pid AND E.PaperCountID = pc AND E.QuestionID = A.ID)
    ORDER BY RAND() LIMIT 1);
  END IF;
  IF nid IS NULL THEN
    SET ReturnValue = IF(IFNULL(NewQuestionID, 0) > 0, -91, -90);
  ELSE
    UPDATE Exam_TestPaperContent C SET C.QuestionID = nid WHERE C.ID = ID;
    SET ReturnValue = 100;
  END IF;
END//

DELIMITER ;
