/*
 * Drives the examinee side of UserTestPaper and TestPaper against a live database. It covers
 * applying for a paper and approving the application, arranging users onto a paper, copying
 * examinees between papers, deleting exams, and the list queries. The constructor builds on Host's
 * table wipe: a manager and an examinee in department 1, one single-choice question and one paper.
 * Tests switch the session user with SignIn between steps, so the order of those calls decides
 * whose view each later library call gets.
 */
using System.Collections;
using System.Data;
using System.Linq;
using Xunit;

namespace ExamManagerLib.Tests
{
    public class ExamineeTests : Host
    {
        /// <summary>
        /// Fresh row IDs for every test, because xUnit builds a new instance of the class for each
        /// test.
        /// </summary>
        readonly long manager, examinee, paper;

        public ExamineeTests()
        {
            manager = User("甲");
            examinee = User("乙");
            // Signing in first puts a session in place for the library calls made by AddQuestion
            // and AddPaper.
            SignIn(manager, 1);
            // Rule(0, 1, 1) below asks for one question of kind 1, which matches this single
            // question whose first item is the answer.
            AddQuestion(Category("语文", 1), 1, "单选", "*甲", "乙");
            // The manager's ID string becomes the paper's CheckUserID, AchievementUserID and
            // ReportUserID.
            paper = AddPaper("期中", Rule(0, 1, 1), manager.ToString());
        }

        /// <summary>
        /// Sorting by string form makes assertions independent of row order; Chinese names come out
        /// in code-point order, e.g. 丙 (U+4E19), 乙 (U+4E59), 甲 (U+7532).
        /// </summary>
        static object[] Column(DataTable dt, string column)
        {
            return dt.Rows.Cast<DataRow>().Select(r => r[column]).OrderBy(v => v.ToString()).ToArray();
        }

        long Exam(long user)
        {
            // Scalar returns null when the user has no row on the paper, and the cast to long then
            // throws, so callers must only ask after arranging or applying.
            return (long)Scalar("SELECT ID FROM Exam_UserTestPaper WHERE UserID=" + user + " AND TestPaperID=" + paper);
        }

        [Fact]
        public void Apply_OnceWithMessageToApprovers_ThenApprove()
        {
            // Puts the manager in role 5 and adds a System_WakeSetup row for that role; the
            // message assertion below expects the manager to be the one notified.
            Exec("INSERT INTO System_WakeSetup(Roles,WakeType) VALUES(5,11); INSERT INTO System_RoleUser VALUES(" + manager + ",5)");
            SignIn(examinee, 1);
            TestPaper tp = new TestPaper();
            // Applying twice returns 100 both times, yet the count below expects a single pending
            // row with TestStatus=1.
            Assert.Equal(100, tp.App(paper, 1, 1).Code);
            Assert.Equal(100, tp.App(paper, 1, 1).Code);
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Exam_UserTestPaper WHERE TestStatus=1"));
            // The expected message text is built from the applicant's name and the paper name, and
            // WorkID holds the paper ID.
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM System_TimeMessage WHERE ToUserID=" + manager + " AND WorkID=" + paper + " AND Content='乙申请参加(期中)考试需要您进行审批'"));

            SignIn(manager, 1);
            UserTestPaper utp = new UserTestPaper();
            Assert.Equal(new object[] { "乙" }, Column(utp.QueryCheck(new Hashtable { { "@TestPaperID", paper } }), "UserName"));
            string id = Exam(examinee).ToString();
            // Approval moves the row from status 1 to 2; approving the same ID again returns a
            // -100 result.
            Assert.Equal("100§考试报名审核成功！", utp.CheckUsers(id));
            Assert.Equal(2, Scalar("SELECT TestStatus FROM Exam_UserTestPaper WHERE ID=" + id));
            Assert.StartsWith("-100§", utp.CheckUsers(id));
            // With no filter, QueryCheck is empty once the only application has been approved.
            Assert.Empty(utp.QueryCheck(new Hashtable()).Rows);
        }

        [Fact]
        public void Arrange_ListsUsersNotOnPaper_AllThreeForms()
        {
            long third = User("丙");
            // A user row with no Account; it is left out of the arrange list at the next query
            // even though it is in department 1.
            Exec("INSERT INTO System_Users(UserName,DepartmentID,UserStatus) VALUES('无帐号','1',1)");
            Exec("INSERT INTO System_UserDepartmentRight VALUES(" + manager + ",'1')");
            UserTestPaper utp = new UserTestPaper();
            Assert.Equal(new object[] { "丙", "乙", "甲" }, Column(utp.QueryArrangeUsers(paper.ToString(), null), "UserName"));
            // Page size 1 with 丙 filtered out leaves two users, so pages 1 and 2 hold one row each
            // and page 3 is empty.
            Assert.Equal(new[] { 1, 1, 0 }, new[] { 1, 2, 3 }.Select(page => utp.QueryArrangeUsers(paper.ToString(), " And A.UserName<>'丙'", 1, page).Rows.Count));

            Assert.Equal("安排考生成功！", utp.ArrangeUserID(examinee.ToString(), (int)paper, "", ""));
            // Arranging the same user a second time returns the failure text with its reason
            // instead of adding a row.
            Assert.StartsWith("安排考生失败！\n错误原因：", utp.ArrangeUserID(examinee.ToString(), (int)paper, "", ""));
            Assert.Equal(new object[] { "丙", "甲" }, Column(utp.QueryArrangeUsers(paper.ToString(), null), "UserName"));
            // Arranging sets status 2 directly, the same status that approval gives.
            Assert.Equal(2, Scalar("SELECT TestStatus FROM Exam_UserTestPaper WHERE ID=" + Exam(examinee)));

            // The overload taking exam IDs arranges 丙 and also writes the plan dates onto the
            // given exam row, as the end date read back next shows.
            Assert.Equal("安排考生成功！", utp.ArrangeUserID(third.ToString(), Exam(examinee).ToString(), (int)paper, "2030/1/1 8:00:00", "2030/1/2 8:00:00"));
            Assert.Equal(new System.DateTime(2030, 1, 2, 8, 0, 0), Scalar("SELECT PlanExamEndDate FROM Exam_UserTestPaper WHERE ID=" + Exam(examinee)));
            // The Hashtable form reports success as Code 1, not 100.
            Assert.Equal(1, utp.ArrangeUserID(new Hashtable { { "@TestPaperID", paper }, { "@Users", manager.ToString() } }).Code);
            // With all three users on the paper, nothing is left to arrange.
            Assert.Empty(utp.QueryArrangeUsers(paper.ToString(), null, 10, 1).Rows);
        }

        [Fact]
        public void Copy_PutsOtherPapersExamineesOnThisOne()
        {
            long other = AddPaper("补考", Rule(0, 1, 1));
            // Both users go on the first paper and only the manager on the other, so copying has
            // exactly one user to add.
            new UserTestPaper().ArrangeUserID(examinee + "," + manager, (int)paper, "", "");
            new UserTestPaper().ArrangeUserID(manager.ToString(), (int)other, "", "");
            // Copy(other, paper) gives 乙 an arranged row (status 2) on other and returns "1"; a
            // repeat finds nothing to add and returns "0".
            Assert.Equal("1", new TestPaper().Copy(other, paper));
            Assert.Equal(2, Scalar("SELECT TestStatus FROM Exam_UserTestPaper WHERE TestPaperID=" + other + " AND UserID=" + examinee));
            Assert.Equal("0", new TestPaper().Copy(other, paper));
        }

        [Fact]
        public void Del_RemovesExamsNotStarted()
        {
            UserTestPaper utp = new UserTestPaper();
            utp.ArrangeUserID(examinee + "," + manager, (int)paper, "", "");
            // The manager's exam at status 3 is refused by Del below, while the examinee's at
            // status 2 is removed.
            Exec("UPDATE Exam_UserTestPaper SET TestStatus=3 WHERE UserID=" + manager);
            Assert.Equal("100§删除成功！", utp.Del(Exam(examinee).ToString()));
            Assert.StartsWith("-100§", utp.Del(Exam(manager).ToString()));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Exam_UserTestPaper"));
        }

        [Fact]
        public void ExamLists()
        {
            Exec("INSERT INTO System_UserDepartmentRight VALUES(" + manager + ",'1')");
            UserTestPaper utp = new UserTestPaper();
            utp.ArrangeUserID(examinee.ToString(), (int)paper, "", "");
            long id = Exam(examinee);
            // A total of 8 against the paper's PassScore of 6 is why the report below shows 及格.
            Exec("UPDATE Exam_UserTestPaper SET TestStatus=5, TotalScore=8, ExamTime=300, CheckUserID=" + manager + " WHERE ID=" + id);

            Assert.Equal("已完成", utp.QueryWX(null).Rows[0]["TestStatusName"]);
            Assert.Equal("及格", utp.QueryPaperByPermission(null, "Exam_TestPaper_Report").Rows[0]["IsPassName"]);
            // Rows only come back for the permission name Exam_TestPaper_Report; an unknown name
            // gives none.
            Assert.Empty(utp.QueryPaperByPermission(null, "别的").Rows);
            Assert.Equal(new object[] { "甲" }, Column(utp.Query(" And A.ID=" + id), "CheckUserName"));
            Assert.Equal(new object[] { "期中" }, Column(utp.QueryExam(null), "TestPaperName"));
            Assert.Equal(new object[] { "乙" }, Column(utp.MyQuery(null), "UserName"));
            // With managed departments "1" both queries see the one row; Query also depends on the
            // department right row, since deleting it empties the result.
            SignIn(manager, 1, "1");
            Assert.Single(utp.MyQuery(null).Rows);
            Assert.Single(utp.Query(null).Rows);
            Exec("DELETE FROM System_UserDepartmentRight");
            Assert.Empty(utp.Query(null).Rows);
            Assert.Equal(new object[] { id }, Column(utp.QueryDataTable(1, "u.ID", "t.ID=" + paper), "ID"));

            SignIn(examinee, 1);
            Assert.Equal(new object[] { "期中" }, Column(utp.MyExam(new Hashtable()), "TestPaperName"));
            Assert.Equal(new object[] { id }, Column(utp.UserExamView(id), "ID"));
            // Resetting to status 2 moves the exam out of UserExamView and into UserExam, as the
            // next three assertions check.
            Exec("UPDATE Exam_UserTestPaper SET TestStatus=2 WHERE ID=" + id);
            Assert.Equal(new object[] { id }, Column(utp.UserExam(" And A.ID=" + paper), "UID"));
            Assert.Equal(new object[] { "期中" }, Column(utp.UserExam(id), "TestPaperName"));
            Assert.Empty(utp.UserExamView(id).Rows);
        }
    }
}
