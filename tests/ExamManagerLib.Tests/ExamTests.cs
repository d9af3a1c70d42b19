/*
 * Tests the exam flow of one examinee on one arranged paper: starting, keeping time, answering,
 * flagging suspect answers, handing in and forced exit. ArrangedExam builds this state before each
 * test. It creates a manager and an examinee, one category holding a single-choice question with
 * two options and an essay question, and a paper with one rule for each question. It then arranges
 * the paper for the examinee and reads back the row IDs the tests need. Finally it switches to the
 * examinee and begins the exam, so every test starts with the exam already in progress.
 */
using System;
using System.Collections;
using System.Data;
using Xunit;

namespace ExamManagerLib.Tests
{
    /// <summary>一份已安排的考试：单选 2 分、问答 8 分，考生已开始</summary>
    public abstract class ArrangedExam : Host
    {
        /// <summary>
        /// These fields are set once in the constructor. exam is the examinee's Exam_UserTestPaper
        /// row, and single and essay are content rows of the paper, not question IDs. right and
        /// wrong are option IDs kept as strings, the form in which Anser takes an answer.
        /// </summary>
        protected readonly long manager, examinee, paper, exam, single, essay;
        protected readonly string right, wrong;

        protected ArrangedExam()
        {
            manager = User("甲");
            examinee = User("乙");
            SignIn(manager, 1);
            long type = Category("语文", 1);
            AddQuestion(type, 1, "单选", "*对的", "错的");
            AddQuestion(type, 4, "问答");
            // The two rules are joined by '§', the rule-group separator that PublicFunction.ars
            // holds.
            paper = AddPaper("期中", Rule(0, 1, 1) + "§" + Rule(1, 4, 1));
            new UserTestPaper().ArrangeUserID(examinee.ToString(), (int)paper, "", "");
            // Only one exam row, one question of each kind and one option of each IsAnswer value
            // exist at this point, so each of these lookups finds its single match.
            exam = (long)Scalar("SELECT ID FROM Exam_UserTestPaper WHERE UserID=" + examinee);
            single = (long)Scalar("SELECT C.ID FROM Exam_TestPaperContent C JOIN Exam_Question Q ON Q.ID=C.QuestionID WHERE Q.QuestionKind=1");
            essay = (long)Scalar("SELECT C.ID FROM Exam_TestPaperContent C JOIN Exam_Question Q ON Q.ID=C.QuestionID WHERE Q.QuestionKind=4");
            right = Scalar("SELECT ID FROM Exam_QuestionItem WHERE IsAnswer=1").ToString();
            wrong = Scalar("SELECT ID FROM Exam_QuestionItem WHERE IsAnswer=0").ToString();
            // The arrangement above runs as the manager, and everything after it runs as the
            // examinee. ExamBegin returns no rows when another user is signed in (see
            // Begin_OnlyOwnExamWithinPlanDates).
            SignIn(examinee, 1);
            new UserTestPaper().ExamBegin(exam);
        }

        /// <summary>
        /// Asserts that the answer is accepted with 100 and returns the force value that Anser sets
        /// through ref. Tests that expect a refusal call Anser directly instead.
        /// </summary>
        protected static long Answer(long content, long exam, string answer)
        {
            long force = 0;
            Assert.Equal(100, new UserTestPaperAnser().Anser(content, exam, answer, ref force).Code);
            return force;
        }

        /// <summary>
        /// Reads one column of this exam's Exam_UserTestPaper row.
        /// </summary>
        protected object Column(string column)
        {
            return Scalar("SELECT " + column + " FROM Exam_UserTestPaper WHERE ID=" + exam);
        }
    }

    public class ExamTests : ArrangedExam
    {
        [Fact]
        public void Begin_OnlyOwnExamWithinPlanDates()
        {
            UserTestPaper utp = new UserTestPaper();
            // After a begin the exam row has TestStatus 3. Once PlanExamEndDate lies in the past,
            // or another user is signed in, ExamBegin returns an empty table rather than throwing.
            DataTable dt = utp.ExamBegin(exam);
            Assert.Equal("期中", dt.Rows[0]["TestPaperName"]);
            Assert.Equal(3, Column("TestStatus"));
            Exec("UPDATE Exam_UserTestPaper SET PlanExamEndDate=NOW()-INTERVAL 1 MINUTE WHERE ID=" + exam);
            Assert.Empty(utp.ExamBegin(exam).Rows);
            Exec("UPDATE Exam_UserTestPaper SET PlanExamEndDate=NULL WHERE ID=" + exam);
            SignIn(manager, 1);
            Assert.Empty(utp.ExamBegin(exam).Rows);
        }

        [Fact]
        public void KeepTime_LogsAndHeartbeat()
        {
            UserTestPaper utp = new UserTestPaper();
            // InsertUserTestPaperLog returns the new log ID as a string. The first log of an exam
            // carries LastExamTime 0.
            long log = long.Parse(utp.InsertUserTestPaperLog(exam));
            Assert.Equal(0, Scalar("SELECT LastExamTime FROM Exam_UserTestPaperLog WHERE ID=" + log));
            // Moving BeginDate back by 90 seconds makes the update add 90 to ExamTime and set the
            // log's Status to 1. The next log then starts from LastExamTime 90.
            Exec("UPDATE Exam_UserTestPaperLog SET BeginDate=NOW()-INTERVAL 90 SECOND WHERE ID=" + log);
            Assert.Equal("100", utp.UpdateUserTestPaperLog(log, exam));
            Assert.Equal(90, Column("ExamTime"));
            Assert.Equal(1, Scalar("SELECT Status FROM Exam_UserTestPaperLog WHERE ID=" + log));
            Assert.Equal(90, Scalar("SELECT LastExamTime FROM Exam_UserTestPaperLog WHERE ID=" + utp.InsertUserTestPaperLog(exam)));

            // When the exam is not forced, UserExam sets force to -1. ExamTime only grows: 120 is
            // stored, and a later 20 leaves it at 120.
            long force = 0;
            Assert.Equal(100, utp.UserExam(exam, 120, ref force).Code);
            Assert.Equal(-1, force);
            utp.UserExam(exam, 20, ref force);
            Assert.Equal(120, Column("ExamTime"));
        }

        [Fact]
        public void Answer_GradesObjectiveAtOnce_KeepsSubjective_Suspect()
        {
            // A wrong single-choice answer is graded 0 at once. Answering again replaces the
            // grade, so the row ends with 2 points, IsCorrect 1 and IsCheck 1, while the essay
            // stays unchecked with IsCheck 0.
            Answer(single, exam, wrong);
            Assert.Equal(0m, Scalar("SELECT TesterScore FROM Exam_UserTestPaperAnswer WHERE TestPaperContentID=" + single));
            Answer(single, exam, right);
            Answer(essay, exam, "我的\"回答\"");
            UserTestPaperAnser a = new UserTestPaperAnser();
            DataTable dt = a.Query(" And A.UserTestPaperID=" + exam + " Order By A.TestPaperContentID");
            Assert.Equal(new object[] { 2m, 1, 1 }, new[] { dt.Rows[0]["TesterScore"], dt.Rows[0]["IsCorrect"], dt.Rows[0]["IsCheck"] });
            Assert.Equal(0, dt.Rows[1]["IsCheck"]);
            // GetTempAnswer joins each content ID to its answer with '∝' and ends each pair with
            // '§', in content order. Quotes in the essay come back unescaped here.
            Assert.Equal(single + "∝" + right + "§" + essay + "∝我的\"回答\"§", new UserTestPaper().GetTempAnswer(new Hashtable { { "@UserTestPaperID", exam } }));

            long force = 0;
            Hashtable ht = new Hashtable { { "@UserTestPaperID", exam }, { "@TestPaperContentID", essay }, { "@IsSuspect", 1 } };
            Assert.Equal(100, a.Suspect(ht, ref force).Code);
            // With ExamFlag 1 and the exam's ID in config, GetPaperContent embeds the saved
            // answers and the suspect flag. The essay's quotes come out as &quot;.
            TestPaper tp = new TestPaper { ExamFlag = 1, config = { UserTestPaperID = exam } };
            string json = tp.GetPaperContent(paper, 1);
            Assert.Contains("IsSuspect:\"1\"", json);
            Assert.Contains("TesterAnswer:\"我的&quot;回答&quot;\",IsSave:true", json);
            Assert.Contains("TesterAnswer:\"" + right + "\",IsSave:true", json);
            // Setting IsSuspect back to 0 removes the flag from the output.
            ht["@IsSuspect"] = 0;
            a.Suspect(ht, ref force);
            Assert.DoesNotContain("IsSuspect:\"1\"", tp.GetPaperContent(paper, 1));
        }

        [Fact]
        public void Finish_StatusFollowsSubjective_AnswerAfterRefused()
        {
            // With only the objective question answered, finishing gives TestStatus 4 and
            // ObjectiveScore 2. After that, both a new answer and a second finish are refused with
            // -100.
            Answer(single, exam, right);
            UserTestPaper utp = new UserTestPaper();
            Assert.Equal(100, utp.ExamFinish(exam).Code);
            Assert.Equal(new object[] { 4, 2m }, new[] { Column("TestStatus"), Column("ObjectiveScore") });
            long force = 0;
            Assert.Equal(-100, new UserTestPaperAnser().Anser(single, exam, wrong, ref force).Code);
            Assert.Equal(-100, utp.ExamFinish(exam).Code);

            // This moves the exam to PaperCountID 2, whose only content is a copy of the
            // single-choice row. Finishing now gives TestStatus 5 and TotalScore 2.
            Exec("UPDATE Exam_UserTestPaper SET TestStatus=3, PaperCountID=2 WHERE ID=" + exam);
            Exec("INSERT INTO Exam_TestPaperContent(TestPaperID,QuestionID,PaperCountID,QuestionScore) SELECT TestPaperID,QuestionID,2,QuestionScore FROM Exam_TestPaperContent WHERE ID=" + single);
            utp.ExamFinish(exam);
            Assert.Equal(new object[] { 5, 2m }, new[] { Column("TestStatus"), Column("TotalScore") });
        }

        [Fact]
        public void ExamBack_HandsInTheList()
        {
            SignIn(manager, 1);
            UserTestPaper utp = new UserTestPaper();
            // Run by the manager, ExamBack hands in the listed examinee's exam: TestStatus becomes
            // 4 and ForceUserId becomes the manager. A second call is refused with -100.
            Assert.True(utp.ExamBack(paper, examinee.ToString()).Code > 0);
            Assert.Equal(new object[] { 4, manager }, new[] { Column("TestStatus"), Column("ForceUserId") });
            Assert.Equal(-100, utp.ExamBack(paper, examinee.ToString()).Code);
        }

        [Fact]
        public void ForcedExit_StopsAnswers_MandatoryAfterEndDate()
        {
            SignIn(manager, 1);
            // A forced exit writes one operation-log line naming the examinee and the exam.
            // Afterwards Anser, Suspect and UserExam each report the manager in force, and no
            // answer row is saved.
            Assert.Equal(100, new UserTestPaper().ExamForceExit(exam, examinee).Code);
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM System_OperationLog WHERE Content='强制员工[" + examinee + "]考试[" + exam + "]交卷'"));
            SignIn(examinee, 1);
            long force = 0;
            UserTestPaperAnser a = new UserTestPaperAnser();
            a.Anser(single, exam, right, ref force);
            Assert.Equal(manager, force);
            a.Suspect(new Hashtable { { "@UserTestPaperID", exam }, { "@TestPaperContentID", single }, { "@IsSuspect", 1 } }, ref force);
            Assert.Equal(manager, force);
            new UserTestPaper().UserExam(exam, 10, ref force);
            Assert.Equal(manager, force);
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Exam_UserTestPaperAnswer"));

            // The private static _IsMandatoryAssignment is set to -1 before the checks and again
            // in finally, so whatever it holds does not carry over between tests.
            var cache = typeof(UserTestPaper).GetField("_IsMandatoryAssignment", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Exec("INSERT INTO System_ParamValue(ParamTypeID,ParamValueID,ParamValue) VALUES(10403203,1,'1')");
            Exec("UPDATE Exam_UserTestPaper SET ForceUserId=NULL, TestStatus=3 WHERE ID=" + exam);
            // Here the force is cleared, the exam is back in progress, the parameter row holds '1'
            // and the paper's ExamEndDate has passed. Anser and UserExam then give force 0, and
            // still no answer row is written.
            Exec("UPDATE Exam_TestPaper SET ExamEndDate=NOW()-INTERVAL 1 MINUTE");
            cache.SetValue(null, -1);
            try
            {
                a.Anser(single, exam, right, ref force);
                Assert.Equal(0, force);
                new UserTestPaper().UserExam(exam, 10, ref force);
                Assert.Equal(0, force);
            }
            finally
            {
                cache.SetValue(null, -1);
            }
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM Exam_UserTestPaperAnswer"));
        }
    }
}
