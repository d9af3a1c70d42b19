// The host's part: what a page does before it calls the library, and the host
// system's own rows (users, departments, roles) that the tests need.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExamManagerLib.Tests
{
    public abstract class Host
    {
        static readonly string Db = System.Environment.GetEnvironmentVariable("EXAM_DB") ??
            "Server=127.0.0.1;Port=3307;User ID=root;Database=exam;SslMode=None;AllowUserVariables=true;CharSet=utf8mb4";

        /// <summary>
        /// Every table a test writes to; the constructor empties each one, so a table a new test
        /// writes to must be listed here or its rows leak into the next test.
        /// </summary>
        static readonly string[] Tables = { "Exam_QuestionType", "Exam_TestPaperType", "Exam_Question", "Exam_QuestionItem",
            "Exam_TestPaper", "Exam_TestPaperContent", "Exam_TestPaperQuestionKind", "Exam_TestPaperQuestionMethod",
            "Exam_UserTestPaper", "Exam_UserTestPaperAnswer", "Exam_UserTestPaperLog", "Office_RelateUser", "System_Users",
            "System_Department", "System_UserDepartmentManage", "System_UserDepartmentRight", "System_RoleUser",
            "System_RoleRight", "System_WakeSetup", "System_TimeMessage", "System_Company", "System_OperationLog", "Wygl_Charge_CalcError" };

        protected Host()
        {
            // One batched statement clears them all; rows of System_ParamValue with ParamTypeID
            // 104035 are kept.
            Exec("DELETE FROM " + string.Join("; DELETE FROM ", Tables) + "; DELETE FROM System_ParamValue WHERE ParamTypeID<>104035");
        }

        /// <summary>页面的部分：会话中放入 UserID、DepartmentID，站点用 zh-CN</summary>
        protected static void SignIn(long userID, long departmentID, string manageDepartmentsID = null)
        {
            // Builds a request and an in-process session by hand, since no web server runs during
            // the tests.
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("test", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            context.Session["UserID"] = userID;
            context.Session["DepartmentID"] = departmentID;
            context.Session["ManageDepartmentsID"] = manageDepartmentsID;
            // HttpContext.Current makes the session visible to library code on this thread; each
            // SignIn replaces the whole context, so a ManageDepartmentsID set earlier is gone when
            // the argument is left null.
            HttpContext.Current = context;
            // zh-CN is the culture used for the date strings passed in, such as the DateTime.Now
            // strings in AddPaper and literals like "2030/1/1 8:00:00".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
        }

        /// <summary>宿主系统的行；返回自增 ID</summary>
        protected static long Exec(string sql)
        {
            // Each call opens and closes its own connection, so nothing carries over between calls
            // except committed rows.
            using (MySqlConnection conn = new MySqlConnection(Db))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(sql, conn);
                cmd.ExecuteNonQuery();
                // LastInsertedId is meaningful only when the statement inserted a row; callers use
                // it for the new auto-increment ID.
                return cmd.LastInsertedId;
            }
        }

        protected static object Scalar(string sql)
        {
            using (MySqlConnection conn = new MySqlConnection(Db))
            {
                conn.Open();
                // ExecuteScalar returns the first column of the first row boxed as its MySQL type;
                // COUNT(*) comes back as long, which is why tests compare it with 1L.
                return new MySqlCommand(sql, conn).ExecuteScalar();
            }
        }

        /// <summary>页面的新增题目：选项以 * 开头的为答案</summary>
        protected static long AddQuestion(long typeID, int kind, string content, params string[] items)
        {
            Hashtable htItem = new Hashtable();
            // For "*甲", "乙" this gives QuestionContent0=甲, IsAnswer0=1, QuestionContent1=乙,
            // IsAnswer1=0; TrimStart removes every leading star.
            for (int i = 0; i < items.Length; i++)
            {
                htItem["QuestionContent" + i] = items[i].TrimStart('*');
                htItem["IsAnswer" + i] = items[i].StartsWith("*") ? "1" : "0";
            }
            // Only kind 4 gets a stored answer text; each question scores 5 and gets the knowledge
            // point 知识点 plus its kind, which the knowledge-point assertions count on.
            Hashtable ht = new Hashtable { { "QuestionTypeID", typeID }, { "QuestionKind", kind }, { "QuestionContent", content },
                { "Answer", kind == 4 ? "参考答案" : "" }, { "KnowledgePoints", "知识点" + kind }, { "Score", 5 }, { "OrderID", 0 } };
            Assert.Equal(100, new Question().Add(ht, htItem).Code);
            // The new ID is read back with MAX(ID), which holds because tests never run in
            // parallel.
            return (long)Scalar("SELECT MAX(ID) FROM Exam_Question");
        }

        protected static long Category(string name, long departmentID)
        {
            new QuestionType().Add(name, 0, departmentID);
            return (long)Scalar("SELECT MAX(ID) FROM Exam_QuestionType");
        }

        /// <summary>组题规则：Key=Value 以 ∝ 连接</summary>
        protected static string Rule(int index, int kind, int count, long typeID = 0)
        {
            // Rule(0, 1, 1) gives
            // MethodIndex=0∝QuestionTypeID=∝KnowledgePoints=∝DifficultyLevel=∝QuestionKind=1∝QuestionCount=1;
            // a typeID of 0 leaves QuestionTypeID empty.
            return "MethodIndex=" + index + "∝QuestionTypeID=" + (typeID > 0 ? typeID.ToString() : "") + "∝KnowledgePoints=∝DifficultyLevel=∝QuestionKind=" + kind + "∝QuestionCount=" + count;
        }

        /// <summary>页面的新增试卷：单选 2 分、问答 8 分，规则以 § 分隔；返回试卷 ID</summary>
        protected static long AddPaper(string name, string method, string checkers = "", int testee = 1)
        {
            // The exam window runs from yesterday to tomorrow so the paper is open whenever the
            // tests run; PassScore 6 decides pass or fail in the report tests.
            Hashtable ht = new Hashtable { { "TestPaperName", name }, { "TestPaperTypeID", 1 }, { "PaperStatus", 1 }, { "DepartmentID", 1 },
                { "OrderID", 0 }, { "ExamBeginDate", DateTime.Now.AddDays(-1).ToString() }, { "ExamEndDate", DateTime.Now.AddDays(1).ToString() },
                { "Testee", testee }, { "QueryAnswer", 1 }, { "PassScore", 6 }, { "CheckUserID", checkers } };
            // The checkers string is reused as both the achievement and the report user list.
            Hashtable htItem = new Hashtable { { "Score0", 2 }, { "QuestionKind0", 1 }, { "OrderID0", 1 }, { "Score1", 8 }, { "QuestionKind1", 4 },
                { "OrderID1", 2 }, { "AchievementUserID", checkers }, { "ReportUserID", checkers } };
            // Add's return value is kept in LastAdd while the ID comes from MAX(ID).
            LastAdd = new TestPaper().Add(ht, htItem, method);
            return (long)Scalar("SELECT MAX(ID) FROM Exam_TestPaper");
        }

        protected static string LastAdd;
        /// <summary>一个部门和其中的一个用户（管理该部门）</summary>
        protected static long User(string name, long departmentID = 1)
        {
            // INSERT IGNORE turns a clash with an existing department row into a no-op, so several
            // users can be created for one department.
            Exec("INSERT IGNORE INTO System_Department(DepartmentID,FatherDepartmentID,AncestorID,DepartmentName,AncestorName,OrderStr) VALUES('" + departmentID + "','','|','部门" + departmentID + "','部门" + departmentID + "','" + departmentID + "')");
            // Account is set to the display name, so a lookup by account such as "乙" finds this
            // user.
            long id = Exec("INSERT INTO System_Users(UserName,DepartmentID,UserStatus,Account,IsDifficulty,CompanyID) VALUES('" + name + "','" + departmentID + "',1,'" + name + "',0,1)");
            Exec("INSERT INTO System_UserDepartmentManage(UserID,DepartmentID) VALUES(" + id + ",'" + departmentID + "')");
            return id;
        }
    }
}
