/*
 * Covers marking and result queries on a submitted exam. The constructor answers both the
 * single-choice and the essay question, finishes the exam and then signs the manager in, so each
 * test starts with the essay unscored and the manager's session. Scores follow the paper's
 * per-kind scores: 2 for the single-choice and up to 8 for the essay.
 */
using System.Collections;
using System.Data;
using System.Linq;
using Xunit;

namespace ExamManagerLib.Tests
{
    public class MarkingTests : ArrangedExam
    {
        public MarkingTests()
        {
            // Answering with right makes the objective score 2 once marking is finished.
            Answer(single, exam, right);
            Answer(essay, exam, "我的回答");
            new UserTestPaper().ExamFinish(exam);
            SignIn(manager, 1);
        }

        [Fact]
        public void Marking_ScoreSubjective_FinishOnlyWhenAllScored()
        {
            UserTestPaper utp = new UserTestPaper();
            // A finished exam still awaiting marking is listed by CheckFinish.
            Assert.Equal(exam, utp.CheckFinish(new Hashtable { { "@TestPaperID", paper } }).Rows.Cast<DataRow>().Single()["ID"]);
            // ExamFlag 2 with config.UserTestPaperID makes GetPaperContent include this exam's
            // answers and scores.
            TestPaper tp = new TestPaper { ExamFlag = 2, config = { UserTestPaperID = exam } };
            Assert.Contains("TesterAnswer:\"我的回答\",TesterScore:\"0.00\",IsCorrect:\"0\",IsCheck:\"0\"", tp.GetPaperContent(paper, 1));
            UserTestPaperAnser a = new UserTestPaperAnser();
            // Finishing the check fails while the essay has no score.
            Assert.Equal(-100, a.FinishCheck(exam).Code);

            Assert.Equal(100, a.Tester(essay, exam, "6", "甲", "漏了\"要点\"").Code);
            // The quotes in the reason come back as &quot;, so the reason is HTML-encoded before
            // it goes into the content text.
            Assert.Contains("CheckUserName:\"甲\",ScoreReason:\"漏了&quot;要点&quot;\",TesterID:", tp.GetPaperContent(paper, 1));
            Assert.Contains("TesterScore:\"6.00\",IsCorrect:\"0\",IsCheck:\"1\"", tp.GetPaperContent(paper, 1));
            Assert.Equal(100, a.FinishCheck(exam).Code);
            Assert.Equal(100, utp.ExamCheckFinish(exam).Code);
            // Objective 2 plus subjective 6 gives a total of 8, with status 5.
            Assert.Equal(new object[] { 5, 2m, 6m, 8m }, new[] { Column("TestStatus"), Column("ObjectiveScore"), Column("SubjectiveScore"), Column("TotalScore") });
            Assert.Empty(utp.CheckFinish(new Hashtable()).Rows);
            // Once the exam is closed, rescoring and closing again are both refused.
            Assert.Equal(-100, a.Tester(essay, exam, "8", "甲", "").Code);
            Assert.Equal(-100, utp.ExamCheckFinish(exam).Code);
        }

        [Fact]
        public void Results_LookOverKnowledgePointsView()
        {
            // Scoring the essay 8 makes the total 10, which the 总成绩 column and UserExamView
            // report.
            new UserTestPaperAnser().Tester(essay, exam, "8", "甲", "");
            new UserTestPaper().ExamCheckFinish(exam);
            UserTestPaper utp = new UserTestPaper();
            DataTable dt = utp.LookOver(new Hashtable { { "@TestPaperID", paper } });
            Assert.Equal(new[] { "序号", "部门名称", "姓名", "登录帐号", "考试状态", "客观题成绩", "主观题成绩", "总成绩", "问答" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "1", "部门1", "乙", "乙", "已完成", "10.00", "我的回答" }, new[] { 0, 1, 2, 3, 4, 7, 8 }.Select(i => dt.Rows[0][i]));
            // A second essay on the paper adds a further answer column after the first, at index
            // 9.
            long twin = Exec("INSERT INTO Exam_TestPaperContent(TestPaperID,QuestionID,PaperCountID) VALUES(" + paper + "," + AddQuestion(0, 4, "问答") + ",1)");
            Exec("INSERT INTO Exam_UserTestPaperAnswer(UserTestPaperID,TestPaperContentID,TesterAnswer) VALUES(" + exam + "," + twin + ",'另一回答')");
            Assert.Equal(new object[] { "我的回答", "另一回答" }, new[] { 8, 9 }.Select(i => utp.LookOver(new Hashtable { { "@TestPaperID", paper } }).Rows[0][i]));
            long other = User("丙");
            utp.ArrangeUserID(other.ToString(), (int)paper, "", "");
            // A user with no answer rows gets 不需要作答 in the essay column.
            Assert.Equal("不需要作答", utp.LookOver(new Hashtable { { "@TestPaperID", paper } }).Rows.Cast<DataRow>().Single(r => (string)r["姓名"] == "丙")["问答"]);
            // Without the paper filter the result also carries a 试卷名称 column.
            Assert.Equal("期中", utp.LookOver(new Hashtable()).Rows[0]["试卷名称"]);

            DataTable kp = utp.QueryKPAnalysis((int)exam);
            DataRow essayPoint = kp.Rows.Cast<DataRow>().Single(r => (string)r["KnowledgePoints"] == "知识点4");
            Assert.Equal(new object[] { 8m, 8m }, new[] { essayPoint["totalQuestionScore"], essayPoint["totalTesterScore"] });

            SignIn(examinee, 1);
            Assert.Equal(10m, utp.UserExamView(exam).Rows[0]["TotalScore"]);
        }

        [Fact]
        public void ImportPerformance_ByAccount()
        {
            UserTestPaper utp = new UserTestPaper();
            Hashtable ht = new Hashtable { { "@TestPaperID", paper }, { "@Account", "乙" }, { "@TotalScore", "7.5" } };
            // The exam row is found through the account and the paper; it gets total 7.5 and
            // status 5, and an unknown account returns -100.
            Assert.Equal(100, utp.ImportPerformance(ht).Code);
            Assert.Equal(new object[] { 5, 7.5m }, new[] { Column("TestStatus"), Column("TotalScore") });
            ht["@Account"] = "无此人";
            Assert.Equal(-100, utp.ImportPerformance(ht).Code);
        }
    }
}
