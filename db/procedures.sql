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
    UPDATE Exam_TestPaperContent C SET C.QuestionID = nid,
      C.QuestionScore = IFNULL((SELECT MIN(K.Score) FROM Exam_TestPaperQuestionKind K WHERE K.TestPaperID = pid AND K.QuestionKind = k),
                               (SELECT Q.Score FROM Exam_Question Q WHERE Q.ID = nid)) WHERE C.ID = ID;
    SET ReturnValue = 100;
  END IF;
END//

-- 查询待审核的考试报名（TestStatus 1），可按试卷筛选
CREATE PROCEDURE Exam_TestPaper_CheckUser_Query(IN UserID BIGINT, IN TestPaperID BIGINT)
BEGIN
  SELECT A.*, U.UserName, D.DepartmentName, T.TestPaperName
  FROM Exam_UserTestPaper A
  LEFT JOIN System_Users U ON U.UserID = A.UserID
  LEFT JOIN System_Department D ON D.DepartmentID = U.DepartmentID
  LEFT JOIN Exam_TestPaper T ON T.ID = A.TestPaperID
  WHERE A.TestStatus = 1 AND (IFNULL(TestPaperID, 0) = 0 OR A.TestPaperID = TestPaperID)
  ORDER BY A.ID;
END//

-- 审核通过考试报名：状态改为已安排，计划时间取试卷的考试时间
CREATE PROCEDURE Exam_TestPaper_CheckUserApp(IN TID TEXT, IN UserID BIGINT)
BEGIN
  DECLARE n INT;
  UPDATE Exam_UserTestPaper A JOIN Exam_TestPaper T ON T.ID = A.TestPaperID
  SET A.TestStatus = 2, A.CheckUserID = UserID, A.PlanExamBeginDate = T.ExamBeginDate, A.PlanExamEndDate = T.ExamEndDate
  WHERE FIND_IN_SET(A.ID, TID) AND A.TestStatus = 1;
  SET n = ROW_COUNT();
  IF n > 0 THEN SELECT n AS Code, '审核成功' AS Summary;
  ELSE SELECT -100 AS Code, '没有待审核的报名记录' AS Summary;
  END IF;
END//

-- 安排考生：未在该试卷上的用户新增考试记录，TID 中的记录重设计划考试时间
CREATE PROCEDURE HumanResource_Exam_TestPaperArrangeUsers(IN TestPaperID BIGINT, IN Users TEXT, IN TID TEXT,
  IN PlanExamBeginDate VARCHAR(50), IN PlanExamEndDate VARCHAR(50), IN UserID BIGINT, OUT ReturnValue INT)
BEGIN
  DECLARE n INT;
  INSERT INTO Exam_UserTestPaper (UserID, TestPaperID, PaperCountID, TestCount, TestStatus, PlanExamBeginDate, PlanExamEndDate,
    TotalScore, ObjectiveScore, SubjectiveScore, CheckUserID, IsLoadRandom)
  SELECT U.UserID, T.ID, MOD(ROW_NUMBER() OVER (ORDER BY U.UserID) - 1
      + (SELECT COUNT(*) FROM Exam_UserTestPaper E WHERE E.TestPaperID = T.ID), GREATEST(IFNULL(T.PaperCount, 1), 1)) + 1, 1, 2,
    IFNULL(NULLIF(PlanExamBeginDate, ''), T.ExamBeginDate), IFNULL(NULLIF(PlanExamEndDate, ''), T.ExamEndDate),
    0, 0, 0, UserID, T.IsLoadRandom
  FROM System_Users U JOIN Exam_TestPaper T ON T.ID = TestPaperID
  WHERE FIND_IN_SET(U.UserID, Users)
    AND NOT EXISTS (SELECT 1 FROM Exam_UserTestPaper E WHERE E.TestPaperID = T.ID AND E.UserID = U.UserID);
  SET n = ROW_COUNT();
  SELECT n + COUNT(*) INTO n FROM Exam_UserTestPaper A WHERE FIND_IN_SET(A.ID, TID);
  UPDATE Exam_UserTestPaper A JOIN Exam_TestPaper T ON T.ID = A.TestPaperID
  SET A.PlanExamBeginDate = IFNULL(NULLIF(PlanExamBeginDate, ''), T.ExamBeginDate),
      A.PlanExamEndDate = IFNULL(NULLIF(PlanExamEndDate, ''), T.ExamEndDate)
  WHERE FIND_IN_SET(A.ID, TID);
  SET ReturnValue = IF(n > 0, n, -100);
END//

-- 删除未开始考试（TestStatus < 3）的考生记录及其答题
CREATE PROCEDURE Exam_TestPaper_DelUserTest(IN TID TEXT, IN UserID BIGINT)
BEGIN
  DECLARE n INT;
  DELETE W FROM Exam_UserTestPaperAnswer W JOIN Exam_UserTestPaper A ON A.ID = W.UserTestPaperID
  WHERE FIND_IN_SET(A.ID, TID) AND A.TestStatus < 3;
  DELETE FROM Exam_UserTestPaper WHERE FIND_IN_SET(ID, TID) AND TestStatus < 3;
  SET n = ROW_COUNT();
  IF n > 0 THEN SELECT n AS Code, '删除成功' AS Summary;
  ELSE SELECT -100 AS Code, '没有可删除的记录（已开始考试的不能删除）' AS Summary;
  END IF;
END//

-- 我的考试：本人的考试记录（状态 2–5 或指定状态）及试卷信息
CREATE PROCEDURE Exam_TestPaper_MyTest(IN UserID BIGINT, IN TestStatus INT)
BEGIN
  SELECT A.*, T.TestPaperName, T.ExamEndDate, T.PassScore, T.TotalPaperScore, T.QueryAnswer
  FROM Exam_UserTestPaper A LEFT JOIN Exam_TestPaper T ON T.ID = A.TestPaperID
  WHERE A.UserID = UserID AND IF(IFNULL(TestStatus, 0) = 0, A.TestStatus BETWEEN 2 AND 5, A.TestStatus = TestStatus)
  ORDER BY A.PlanExamBeginDate;
END//

-- 开始考试：在计划时间内把本人的考试置为考试中，并返回考试与试卷信息
CREATE PROCEDURE Exam_TestPaper_ExamBegin(IN UserID BIGINT, IN UserTestPaperID BIGINT)
BEGIN
  DECLARE n INT;
  SELECT COUNT(*) INTO n FROM Exam_UserTestPaper A
  WHERE A.ID = UserTestPaperID AND A.UserID = UserID AND A.TestStatus IN (2, 3)
    AND NOW() BETWEEN IFNULL(A.PlanExamBeginDate, NOW()) AND IFNULL(A.PlanExamEndDate, NOW());
  UPDATE Exam_UserTestPaper A SET A.TestStatus = 3, A.ExamBeginDate = IFNULL(A.ExamBeginDate, NOW())
  WHERE A.ID = UserTestPaperID AND n > 0;
  SELECT A.*, T.TestPaperName, T.Remark AS TestPaperRule
  FROM Exam_UserTestPaper A LEFT JOIN Exam_TestPaper T ON T.ID = A.TestPaperID
  WHERE A.ID = UserTestPaperID AND n > 0;
END//

-- 取本人考试中已保存的答案（ID 为试卷内容 ID）
CREATE PROCEDURE HumanResource_Exam_GetTempAnswer(IN UserID BIGINT, IN UserTestPaperID BIGINT)
BEGIN
  SELECT W.TestPaperContentID AS ID, W.TesterAnswer
  FROM Exam_UserTestPaperAnswer W JOIN Exam_UserTestPaper A ON A.ID = W.UserTestPaperID
  WHERE A.ID = UserTestPaperID AND A.UserID = UserID
  ORDER BY W.TestPaperContentID;
END//

-- 保存答案：客观题即时判分，主观题待阅卷
CREATE PROCEDURE HumanResource_Exam_TestPaper_Answer(IN UserID BIGINT, IN TestPaperContentID BIGINT, IN UserTestPaperID BIGINT,
  IN Answer TEXT, OUT ReturnValue INT)
BEGIN
  DECLARE n, k, ok INT;
  DECLARE qid BIGINT;
  DECLARE sc DECIMAL(18,2);
  SELECT COUNT(*), MAX(Q.QuestionKind), MAX(C.QuestionID), MAX(C.QuestionScore) INTO n, k, qid, sc
  FROM Exam_UserTestPaper A
  JOIN Exam_TestPaperContent C ON C.ID = TestPaperContentID AND C.TestPaperID = A.TestPaperID
  JOIN Exam_Question Q ON Q.ID = C.QuestionID
  WHERE A.ID = UserTestPaperID AND A.UserID = UserID AND A.TestStatus = 3;
  IF n = 0 THEN SET ReturnValue = -100;
  ELSE
    SELECT IF(k < 4 AND COUNT(*) > 0 AND SUM((IFNULL(I.IsAnswer, 0) = 1) <> (FIND_IN_SET(I.ID, REPLACE(IFNULL(Answer, ''), ' ', '')) > 0)) = 0, 1, 0)
      INTO ok FROM Exam_QuestionItem I WHERE I.QuestionID = qid;
    IF EXISTS (SELECT 1 FROM Exam_UserTestPaperAnswer W WHERE W.UserTestPaperID = UserTestPaperID AND W.TestPaperContentID = TestPaperContentID) THEN
      UPDATE Exam_UserTestPaperAnswer W SET W.TesterAnswer = Answer, W.IsCorrect = ok, W.TesterScore = IF(ok, sc, 0), W.IsCheck = k < 4
      WHERE W.UserTestPaperID = UserTestPaperID AND W.TestPaperContentID = TestPaperContentID;
    ELSE
      INSERT INTO Exam_UserTestPaperAnswer (UserTestPaperID, TestPaperContentID, TesterAnswer, IsCorrect, TesterScore, IsCheck)
      VALUES (UserTestPaperID, TestPaperContentID, Answer, ok, IF(ok, sc, 0), k < 4);
    END IF;
    SET ReturnValue = 100;
  END IF;
END//

-- 标记存疑：设置答题记录的 IsSuspect，没有记录时新建
CREATE PROCEDURE HumanResource_Exam_TestPaper_Suspect(IN UserID BIGINT, IN UserTestPaperID BIGINT, IN TestPaperContentID BIGINT,
  IN IsSuspect INT, OUT ReturnValue INT)
BEGIN
  IF EXISTS (SELECT 1 FROM Exam_UserTestPaperAnswer W WHERE W.UserTestPaperID = UserTestPaperID AND W.TestPaperContentID = TestPaperContentID) THEN
    UPDATE Exam_UserTestPaperAnswer W SET W.IsSuspect = IsSuspect
    WHERE W.UserTestPaperID = UserTestPaperID AND W.TestPaperContentID = TestPaperContentID;
  ELSE
    INSERT INTO Exam_UserTestPaperAnswer (UserTestPaperID, TestPaperContentID, IsSuspect) VALUES (UserTestPaperID, TestPaperContentID, IsSuspect);
  END IF;
  SET ReturnValue = 100;
END//

-- 交卷：计客观题得分；有主观题则待阅卷（4），否则完成（5）
CREATE PROCEDURE HumanResource_Exam_TestPaper_Finish(IN UserID BIGINT, IN UserTestPaperID BIGINT, IN ExamEndDate DATETIME,
  IN ForceUserId BIGINT, OUT ReturnValue INT)
BEGIN
  DECLARE obj DECIMAL(18,2);
  DECLARE sub INT;
  IF NOT EXISTS (SELECT 1 FROM Exam_UserTestPaper A WHERE A.ID = UserTestPaperID AND A.UserID = UserID AND A.TestStatus = 3) THEN
    SET ReturnValue = -100;
  ELSE
    SELECT IFNULL(SUM(W.TesterScore), 0) INTO obj
    FROM Exam_UserTestPaperAnswer W
    JOIN Exam_TestPaperContent C ON C.ID = W.TestPaperContentID
    JOIN Exam_Question Q ON Q.ID = C.QuestionID
    WHERE W.UserTestPaperID = UserTestPaperID AND Q.QuestionKind < 4;
    SELECT COUNT(*) INTO sub
    FROM Exam_UserTestPaper A
    JOIN Exam_TestPaperContent C ON C.TestPaperID = A.TestPaperID AND C.PaperCountID = A.PaperCountID
    JOIN Exam_Question Q ON Q.ID = C.QuestionID
    WHERE A.ID = UserTestPaperID AND Q.QuestionKind >= 4;
    UPDATE Exam_UserTestPaper A
    SET A.ExamEndDate = IFNULL(ExamEndDate, NOW()), A.ObjectiveScore = obj, A.TotalScore = IF(sub > 0, A.TotalScore, obj),
        A.TestStatus = IF(sub > 0, 4, 5), A.ForceUserId = IFNULL(ForceUserId, A.ForceUserId)
    WHERE A.ID = UserTestPaperID;
    SET ReturnValue = 100;
  END IF;
END//

-- 强制交卷：该试卷中 CID 所列考生仍在考试中的考试，逐个按交卷处理
CREATE PROCEDURE Exam_UserTestPaper_ExamBack(IN TestPaperID BIGINT, IN CID TEXT, IN UserID BIGINT)
BEGIN
  DECLARE nid BIGINT DEFAULT 0;
  DECLARE uid BIGINT;
  DECLARE n, rv INT DEFAULT 0;
  l: LOOP
    SELECT MIN(A.ID) INTO nid FROM Exam_UserTestPaper A
    WHERE A.ID > nid AND A.TestPaperID = TestPaperID AND FIND_IN_SET(A.UserID, CID) AND A.TestStatus = 3;
    IF nid IS NULL THEN LEAVE l; END IF;
    SELECT A.UserID INTO uid FROM Exam_UserTestPaper A WHERE A.ID = nid;
    CALL HumanResource_Exam_TestPaper_Finish(uid, nid, NOW(), UserID, rv);
    SET n = n + 1;
  END LOOP;
  IF n > 0 THEN SELECT n AS Code, '交卷成功' AS Summary;
  ELSE SELECT -100 AS Code, '没有正在考试的考生可交卷' AS Summary;
  END IF;
END//

-- 阅卷：给一道题打分（考试须在阅卷中，考生未作答时补建答题行）
CREATE PROCEDURE HumanResource_Exam_TestPaper_Check(IN UserID BIGINT, IN TestPaperContentID BIGINT, IN UserTestPaperID BIGINT, IN TesterScore VARCHAR(8000), IN CheckUserName VARCHAR(100), IN ScoreReason TEXT, OUT ReturnValue INT)
BEGIN
  DECLARE s DECIMAL(18,2) DEFAULT CAST(TesterScore AS DECIMAL(18,2));
  DECLARE c INT DEFAULT (SELECT IF(s >= C.QuestionScore, 1, 0) FROM Exam_TestPaperContent C WHERE C.ID = TestPaperContentID);
  SET ReturnValue = -100;
  IF EXISTS(SELECT 1 FROM Exam_UserTestPaper U WHERE U.ID = UserTestPaperID AND U.TestStatus = 4) THEN
    IF EXISTS(SELECT 1 FROM Exam_UserTestPaperAnswer A WHERE A.UserTestPaperID = UserTestPaperID AND A.TestPaperContentID = TestPaperContentID) THEN
      UPDATE Exam_UserTestPaperAnswer A SET A.TesterScore = s, A.IsCheck = 1, A.IsCorrect = IFNULL(c, 0), A.CheckUserName = CheckUserName, A.ScoreReason = ScoreReason
      WHERE A.UserTestPaperID = UserTestPaperID AND A.TestPaperContentID = TestPaperContentID;
    ELSE
      INSERT INTO Exam_UserTestPaperAnswer(UserTestPaperID, TestPaperContentID, TesterScore, IsCorrect, IsCheck, IsSuspect, CheckUserName, ScoreReason)
      VALUES (UserTestPaperID, TestPaperContentID, s, IFNULL(c, 0), 1, 0, CheckUserName, ScoreReason);
    END IF;
    SET ReturnValue = 100;
  END IF;
END//

-- 阅卷完成检查：该考试所在套卷的主观题都已阅（100），否则 -100
CREATE PROCEDURE Exam_TestPaper_Finish_Check(IN UserTestPaperID BIGINT, IN UserID BIGINT)
BEGIN
  SELECT IF(X.n > 0, -100, 100) AS Code, IF(X.n > 0, '还有主观题未阅', '主观题已全部阅完') AS Summary
  FROM (SELECT COUNT(*) AS n FROM Exam_UserTestPaper U
    INNER JOIN Exam_TestPaperContent C ON C.TestPaperID = U.TestPaperID AND C.PaperCountID = U.PaperCountID
    INNER JOIN Exam_Question Q ON Q.ID = C.QuestionID
    WHERE U.ID = UserTestPaperID AND Q.QuestionKind >= 4
      AND NOT EXISTS(SELECT 1 FROM Exam_UserTestPaperAnswer A WHERE A.UserTestPaperID = U.ID AND A.TestPaperContentID = C.ID AND A.IsCheck = 1)) X;
END//

-- 阅卷完成：汇总主观题得分与总分，考试状态改为完成
CREATE PROCEDURE HumanResource_Exam_TestPaper_CheckFinish(IN UserID BIGINT, IN UserTestPaperID BIGINT, OUT ReturnValue INT)
BEGIN
  DECLARE s DECIMAL(18,2) DEFAULT (SELECT IFNULL(SUM(A.TesterScore), 0) FROM Exam_UserTestPaperAnswer A
    INNER JOIN Exam_TestPaperContent C ON C.ID = A.TestPaperContentID
    INNER JOIN Exam_Question Q ON Q.ID = C.QuestionID
    WHERE A.UserTestPaperID = UserTestPaperID AND Q.QuestionKind >= 4);
  UPDATE Exam_UserTestPaper U SET U.SubjectiveScore = s, U.TotalScore = IFNULL(U.ObjectiveScore, 0) + s, U.CheckUserID = UserID, U.TestStatus = 5
  WHERE U.ID = UserTestPaperID AND U.TestStatus = 4;
  SET ReturnValue = IF(ROW_COUNT() > 0, 100, -100);
END//

-- 待阅卷的考试（阅卷中）列表，可按试卷筛选
CREATE PROCEDURE Exam_TestPaper_CheckFinish_Query(IN UserID BIGINT, IN TestPaperID BIGINT)
BEGIN
  SELECT A.*, U.UserName, D.DepartmentName, T.TestPaperName
  FROM Exam_UserTestPaper A
  LEFT JOIN System_Users U ON U.UserID = A.UserID
  LEFT JOIN System_Department D ON D.DepartmentID = U.DepartmentID
  LEFT JOIN Exam_TestPaper T ON T.ID = A.TestPaperID
  WHERE A.TestStatus = 4 AND (IFNULL(TestPaperID, 0) = 0 OR A.TestPaperID = TestPaperID)
  ORDER BY A.ExamEndDate, A.ID;
END//

-- 试卷查看：考生成绩；指定试卷时再给出其主观题与考生的作答
CREATE PROCEDURE HR_EXAM_TestPaperUserAnswer(IN UserID BIGINT, IN TestPaperID BIGINT)
BEGIN
  SELECT A.ID, D.AncestorName, U.UserName, U.Account,
    CASE WHEN A.TestStatus = 2 THEN '未开始' WHEN A.TestStatus = 3 THEN '考试中' WHEN A.TestStatus = 4 THEN '阅卷中' WHEN A.TestStatus = 5 THEN '已完成' ELSE '其他' END AS TestStatusName,
    A.ObjectiveScore AS SubjectScore, A.SubjectiveScore AS ObjectScore, A.TotalScore, T.TestPaperName
  FROM Exam_UserTestPaper A
  LEFT JOIN System_Users U ON U.UserID = A.UserID
  LEFT JOIN System_Department D ON D.DepartmentID = U.DepartmentID
  LEFT JOIN Exam_TestPaper T ON T.ID = A.TestPaperID
  WHERE IFNULL(TestPaperID, 0) = 0 OR A.TestPaperID = TestPaperID
  ORDER BY D.OrderStr, A.ExamBeginDate, A.ID;
  IF IFNULL(TestPaperID, 0) <> 0 THEN
    -- 同一题在几套卷中只列一次，作答按题对到其首个试卷内容ID
    SELECT MIN(C.ID) AS ID, Q.QuestionContent FROM Exam_TestPaperContent C
    INNER JOIN Exam_Question Q ON Q.ID = C.QuestionID
    WHERE C.TestPaperID = TestPaperID AND Q.QuestionKind >= 4
    GROUP BY Q.ID, Q.QuestionContent ORDER BY MIN(C.ID);
    SELECT R.ID AS TestPaperContentID, A.UserTestPaperID, A.TesterAnswer FROM Exam_UserTestPaperAnswer A
    INNER JOIN Exam_TestPaperContent C ON C.ID = A.TestPaperContentID
    INNER JOIN (SELECT MIN(C2.ID) AS ID, Q2.ID AS QuestionID FROM Exam_TestPaperContent C2
      INNER JOIN Exam_Question Q2 ON Q2.ID = C2.QuestionID
      WHERE C2.TestPaperID = TestPaperID AND Q2.QuestionKind >= 4 GROUP BY Q2.ID) R ON R.QuestionID = C.QuestionID
    WHERE C.TestPaperID = TestPaperID;
  END IF;
END//

-- 导入线下考试成绩：按帐号找到在用的用户，新建或更新其该试卷的考试记录为已完成
CREATE PROCEDURE HumanResource_Exam_TestPaperPerformanceImport(IN UserID BIGINT, IN TestPaperID BIGINT, IN Account VARCHAR(50), IN TotalScore DECIMAL(18,2), OUT ReturnValue INT)
BEGIN
  DECLARE u BIGINT DEFAULT (SELECT S.UserID FROM System_Users S WHERE S.Account = Account AND S.UserStatus = 1 ORDER BY S.UserID LIMIT 1);
  SET ReturnValue = -100;
  IF u IS NOT NULL THEN
    IF EXISTS(SELECT 1 FROM Exam_UserTestPaper E WHERE E.UserID = u AND E.TestPaperID = TestPaperID) THEN
      UPDATE Exam_UserTestPaper E SET E.TotalScore = TotalScore, E.TestStatus = 5, E.ExamEndDate = NOW(), E.CheckUserID = UserID
      WHERE E.UserID = u AND E.TestPaperID = TestPaperID ORDER BY E.ID DESC LIMIT 1;
    ELSE
      INSERT INTO Exam_UserTestPaper(UserID, TestPaperID, PaperCountID, TestCount, TestStatus, TotalScore, ObjectiveScore, SubjectiveScore, ExamEndDate, CheckUserID)
      VALUES (u, TestPaperID, 1, 1, 5, TotalScore, 0, 0, NOW(), UserID);
    END IF;
    SET ReturnValue = 100;
  END IF;
END//

DELIMITER ;
