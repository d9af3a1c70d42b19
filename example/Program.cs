// The library's example: does a page's part (session, zh-CN culture) and runs one exam from end to end
// through the library's own classes, printing what they return.
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using COSystemLib;
using ExamManagerLib;

/// <summary>
/// Seeds a department, a marker and a candidate into the host tables, then drives one exam from
/// start to finish through the library's classes and prints what they return. SignIn swaps the
/// simulated web session between the two users, so each call runs under whichever user signed in
/// last. The marker builds a question type, two questions and a paper, then assigns the paper to
/// the candidate. The candidate starts the exam, reads the paper, answers and submits it. The
/// marker then scores the essay, closes marking and reads the result row back.
/// </summary>
class Program
{
    /// <summary>
    /// Builds a stand-alone HttpContext with an in-process session and makes it
    /// HttpContext.Current, so each call starts a fresh session and drops the values of the
    /// previous sign-in.
    /// </summary>
    static void SignIn(object userID)
    {
        // Response output goes to TextWriter.Null, so anything written to it is discarded.
        HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
        // Session container with a 20-minute timeout, marked as a new, writable, cookie-based
        // InProc session.
        SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("example", new SessionStateItemCollection(),
            new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
        context.Session["UserID"] = userID;
        context.Session["DepartmentID"] = 1;
        HttpContext.Current = context;
    }

    /// <summary>
    /// Returns the first cell of the query's first row. Rows[0] throws IndexOutOfRangeException
    /// when the query finds nothing.
    /// </summary>
    static object Scalar(string sql)
    {
        DataTable dt = new DataTable();
        DataSource.Query(sql, null, dt);
        return dt.Rows[0][0];
    }

    static void Main()
    {
        // Sets the thread culture, so the DateTime.Now.ToString() values passed as exam dates
        // below use zh-CN formatting.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
        // 宿主系统的行：一个部门、阅卷人甲、考生乙
        DataSource.Execute("Insert Into System_Department(DepartmentID,FatherDepartmentID,AncestorID,DepartmentName,AncestorName) Values('1','','|','教务处','教务处')", null);
        DataSource.Execute("Insert Into System_Users(UserName,DepartmentID,UserStatus,Account) Values('甲','1',1,'jia'),('乙','1',1,'yi')", null);
        object teacher = Scalar("Select UserID From System_Users Where Account='jia'");
        object student = Scalar("Select UserID From System_Users Where Account='yi'");
        // The marker's ID is joined straight into the SQL text.
        DataSource.Execute("Insert Into System_UserDepartmentManage(UserID,DepartmentID) Values(" + teacher + ",'1')", null);

        SignIn(teacher);
        new QuestionType().Add("语文", 0, 1);
        // Reads the new type's ID back by its name.
        object type = new QuestionType().Query(" And A.QuestionTypeName='语文'").Rows[0]["ID"];
        // Options pair up by suffix: QuestionContent1 with IsAnswer1=1 makes the second option the
        // correct one.
        new Question().Add(new Hashtable { { "QuestionTypeID", type }, { "QuestionKind", 1 }, { "QuestionContent", "“床前明月光”的作者是？" }, { "Score", 2 } },
            new Hashtable { { "QuestionContent0", "杜甫" }, { "IsAnswer0", 0 }, { "QuestionContent1", "李白" }, { "IsAnswer1", 1 } });
        new Question().Add(new Hashtable { { "QuestionTypeID", type }, { "QuestionKind", 4 }, { "QuestionContent", "简述《静夜思》的意境。" }, { "Answer", "思乡" }, { "Score", 8 } },
            new Hashtable());
        // Fills MethodIndex and QuestionKind into the template. For example, Format(rule, 0, 1)
        // gives "MethodIndex=0∝…∝QuestionKind=1∝QuestionCount=1", and § joins the two rules.
        string rule = "MethodIndex={0}∝QuestionTypeID=∝KnowledgePoints=∝DifficultyLevel=∝QuestionKind={1}∝QuestionCount=1";
        // Paper slots pair up by suffix: 2 points for kind 1 and 8 for kind 4, 10 in total against
        // a pass mark of 6. The dates span from yesterday to tomorrow.
        string drawn = new TestPaper().Add(
            new Hashtable { { "TestPaperName", "语文测验" }, { "PaperStatus", 1 }, { "ExamBeginDate", DateTime.Now.AddDays(-1).ToString() },
                { "ExamEndDate", DateTime.Now.AddDays(1).ToString() }, { "Testee", 1 }, { "QueryAnswer", 1 }, { "PassScore", 6 }, { "CheckUserID", teacher.ToString() } },
            new Hashtable { { "Score0", 2 }, { "QuestionKind0", 1 }, { "OrderID0", 1 }, { "Score1", 8 }, { "QuestionKind1", 4 }, { "OrderID1", 2 },
                { "AchievementUserID", "" }, { "ReportUserID", "" } },
            string.Format(rule, 0, 1) + "§" + string.Format(rule, 1, 4));
        long paper = Convert.ToInt64(new TestPaper().GetTestPaperID("语文测验"));
        Console.WriteLine("试卷 " + paper + "：题数#应抽题数 = " + drawn);
        Console.WriteLine(new UserTestPaper().ArrangeUserID(student.ToString(), (int)paper, "", ""));

        SignIn(student);
        long exam = Convert.ToInt64(new UserTestPaper().MyExam(new Hashtable()).Rows[0]["ID"]);
        new UserTestPaper().ExamBegin(exam);
        // The nested initializer sets UserTestPaperID on the existing config object, and
        // Set(paper) is called only after that.
        TestPaper tp = new TestPaper { ExamFlag = 1, config = { UserTestPaperID = exam } };
        tp.config.Set(paper);
        string json = tp.GetPaperContent(paper, 1);
        Console.WriteLine("试卷内容：" + json);
        // If a pattern fails to match, Groups[1].Value is empty and long.Parse throws
        // FormatException.
        long single = long.Parse(Regex.Match(json, "ID:(\\d+),Index:\\d+,QuestionID:\\d+,QuestionKind:\"1\"").Groups[1].Value);
        long essay = long.Parse(Regex.Match(json, "ID:(\\d+),Index:\\d+,QuestionID:\\d+,QuestionKind:\"4\"").Groups[1].Value);
        // This value stays a string and is empty when no option with that text is found.
        string choice = Regex.Match(json, "\\{ID:(\\d+),QuestionContent:\"李白\"\\}").Groups[1].Value;
        // Passed by ref, so either Anser call may change it.
        long force = 0;
        new UserTestPaperAnser().Anser(single, exam, choice, ref force);
        new UserTestPaperAnser().Anser(essay, exam, "月光如霜，举头望月，低头思乡。", ref force);
        Console.WriteLine("交卷：" + new UserTestPaper().ExamFinish(exam).Code);

        SignIn(teacher);
        // The essay score is passed as the string "6".
        new UserTestPaperAnser().Tester(essay, exam, "6", "甲", "意境答出，略简");
        Console.WriteLine("阅卷完成：" + new UserTestPaperAnser().FinishCheck(exam).Code + " " + new UserTestPaper().ExamCheckFinish(exam).Code);
        DataRow row = new UserTestPaper().Query(" And A.ID=" + exam).Rows[0];
        Console.WriteLine(string.Format("考生{0}：状态 {1}，客观题 {2}，主观题 {3}，总分 {4}（及格线 {5}）",
            row["UserName"], row["TestStatus"], row["ObjectiveScore"], row["SubjectiveScore"], row["TotalScore"], row["PassScore"]));
    }
}
