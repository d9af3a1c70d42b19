/*
 * Exercises Question and QuestionType: adding and editing questions with their items,
 * department-limited queries, counts that follow the view right held through roles, the JSON built
 * by GetQuestion, import from text fields and the error-log query. Each test starts with user 甲 of
 * department 1 signed in. Some tests sign in other users first when the creator of a question
 * matters.
 */
using System.Collections;
using System.Data;
using System.Linq;
using Xunit;

namespace ExamManagerLib.Tests
{
    public class QuestionTests : Host
    {
        readonly long user;

        public QuestionTests()
        {
            user = User("甲");
            SignIn(user, 1);
        }

        [Fact]
        public void AddAndEdit_ItemsKeptChangedAddedDropped_IsEditUntilAnswered()
        {
            long type = Category("语文", 1);
            long id = AddQuestion(type, 1, "一加一", "*二", "三", "四");
            Question q = new Question();
            DataTable items = q.QueryItem(" And A.QuestionID=" + id);
            Assert.Equal(new object[] { "二", "三", "四" }, items.Rows.Cast<DataRow>().Select(r => r["QuestionContent"]).ToArray());
            Assert.Equal(3, Scalar("SELECT QuestionItemCount FROM Exam_Question WHERE ID=" + id));

            // ID0 keeps the first item under a new text, ID1 points at the third item, and index 2
            // has no ID so it is new; the second item 三 is left out and gets dropped.
            Hashtable htItem = new Hashtable { { "ID0", items.Rows[0]["ID"] }, { "QuestionContent0", "贰" }, { "IsAnswer0", "1" },
                { "ID1", items.Rows[2]["ID"] }, { "QuestionContent1", "四" }, { "IsAnswer1", "0" }, { "QuestionContent2", "五" }, { "IsAnswer2", "0" } };
            Assert.Equal(100, q.Edit(new Hashtable { { "QuestionContent", "1+1=?" }, { "Remark", "" } }, htItem, id).Code);
            items = q.QueryItem(" And A.QuestionID=" + id);
            Assert.Equal(new object[] { "贰", "四", "五" }, items.Rows.Cast<DataRow>().Select(r => r["QuestionContent"]).ToArray());
            // The kept item keeps its row ID rather than being re-inserted.
            Assert.Equal((long)htItem["ID0"], items.Rows[0]["ID"]);
            Assert.Equal("1+1=?", Scalar("SELECT QuestionContent FROM Exam_Question WHERE ID=" + id));
            Assert.Equal(System.DateTime.Today, ((System.DateTime)Scalar("SELECT UpdateTime FROM Exam_Question WHERE ID=" + id)).Date);

            // IsEdit turns false once an answer row refers to the question through a paper content
            // row; the made-up paper and exam ID 1 are enough for that.
            Assert.True(q.IsEdit(id));
            long content = Exec("INSERT INTO Exam_TestPaperContent(TestPaperID,QuestionID,PaperCountID) VALUES(1," + id + ",1)");
            Exec("INSERT INTO Exam_UserTestPaperAnswer(UserTestPaperID,TestPaperContentID) VALUES(1," + content + ")");
            Assert.False(q.IsEdit(id));
        }

        [Fact]
        public void Query_LimitedToManagedDepartmentsAndThoseBelow()
        {
            // Department 2 is a child of 1 (ancestor path |1|) and department 3 stands apart.
            Exec("INSERT INTO System_Department(DepartmentID,FatherDepartmentID,AncestorID) VALUES('2','1','|1|'),('3','','|')");
            AddQuestion(Category("本部", 1), 4, "本部题");
            AddQuestion(Category("下级", 2), 4, "下级题");
            AddQuestion(Category("公共", 0), 4, "公共题");
            AddQuestion(Category("别部", 3), 4, "别部题");
            Question q = new Question();
            // The user manages department 1, so categories of 1, of its child 2 and of department
            // 0 show, but not those of 3.
            Assert.Equal(new object[] { "公共题", "下级题", "本部题" }, q.Query((string)null).Rows.Cast<DataRow>().Select(r => r["QuestionContent"]).ToArray());
            Assert.Equal("问答题", q.Query(" And A.QuestionContent='下级题'").Rows[0]["QuestionKindName"]);
            Assert.Equal(3, q.Query(new Hashtable()).Rows.Count);
            Assert.Equal("下级题", q.Query(new Hashtable { { "@QuestionTypeID", Scalar("SELECT ID FROM Exam_QuestionType WHERE QuestionTypeName='下级'") } }).Rows[0]["QuestionContent"]);
            DataTable points = q.QueryKnowledgePoints(null);
            // The three visible essays all carry 知识点4.
            Assert.Equal(3L, points.Rows.Cast<DataRow>().Single(r => (string)r["KnowledgePoints"] == "知识点4")["Count"]);
        }

        [Fact]
        public void QueryKindCount_FollowsViewRight()
        {
            long type = Category("语文", 1);
            long colleague = User("乙");
            Exec("INSERT INTO System_Department(DepartmentID,FatherDepartmentID,AncestorID) VALUES('2','1','|1|')");
            long below = User("丙", 2);
            long other = User("丁", 3);
            foreach (long author in new[] { user, colleague, below, other })
            {
                SignIn(author, 1);
                AddQuestion(type, 4, "题" + author);
            }
            SignIn(user, 1);
            AddQuestion(Category("下级", 2), 4, "下级题");
            Question q = new Question();
            // With no role right row, ViewRight returns an empty string and the count is 0.
            Assert.Equal(0, q.QueryKindCount(null));
            Assert.Equal("", q.ViewRight("10403210"));

            Exec("INSERT INTO System_RoleUser VALUES(" + user + ",7)");
            // View "2" counts the user's own two questions, "1" adds the colleague and the author
            // in department 2 for four, and "0" counts all five; each time ViewRight is expected
            // to report the value just inserted.
            foreach (var right in new[] { new { View = "2", Count = 2L }, new { View = "1", Count = 4L }, new { View = "0", Count = 5L } })
            {
                Exec("INSERT INTO System_RoleRight VALUES(7,'10403210','" + right.View + "')");
                Assert.Equal(right.View, q.ViewRight("10403210"));
                Assert.Equal(right.Count, q.QueryKindCount(null));
            }
            // QueryKindCount agrees with Query's row count under the same right.
            Assert.Equal(q.Query((string)null).Rows.Count, q.QueryKindCount(null));
            Assert.Equal(1, q.QueryKindCount(" And A.CreateUserID=" + other));
        }

        [Fact]
        public void GetQuestion_AnswerLettersPerKind_IndexClamped()
        {
            long type = Category("语文", 1);
            AddQuestion(type, 1, "单选", "甲", "*乙", "丙");
            AddQuestion(type, 2, "多选", "*甲", "乙", "*丙");
            AddQuestion(type, 3, "判断", "*对", "错");
            AddQuestion(type, 4, "问答");
            Question q = new Question();
            DataTable dt = q.Query((string)null);
            // An index of 9, past the last question, is clamped to 3, and -1 to 0.
            string json = q.GetQuestion(dt, 9);
            Assert.StartsWith("{Question:{Count:4,Index:3,Item:[{QuestionID:", json);
            // Answers come from item positions: 乙 as the second item gives B, items one and three
            // give A、C, a true/false question gives the item text 对, and an essay gives its stored
            // answer with null items.
            Assert.Contains("QuestionContent:\"单选\",Remark:\"\",Score:\"5.00\",Answer:\"B\",TesterAnswer:\"\",Item:[{ID:", json);
            Assert.Contains("Answer:\"A、C\"", json);
            Assert.Contains("Answer:\"对\"", json);
            Assert.Contains("Answer:\"参考答案\",TesterAnswer:\"\",Item:null}", json);
            Assert.StartsWith("{Question:{Count:4,Index:0,", q.GetQuestion(dt, -1));
        }

        [Fact]
        public void Import_AddsQuestionWithItems_UnknownCategoryRefused()
        {
            Category("语文", 1);
            Question q = new Question();
            // Items are split on | and the answer is given as letters; the quotes in the content
            // must survive import unchanged.
            Hashtable ht = new Hashtable { { "QuestionTypeName", "语文" }, { "QuestionKind", "多选题" }, { "QuestionContent", "选出'偶数'" },
                { "Items", "一|二|三|四" }, { "Answer", "B、D" }, { "KnowledgePoints", "数" }, { "DifficultyLevel", "1" }, { "Score", "2" } };
            Assert.Equal(100, q.Import(ht).Code);
            DataRow row = q.Query((string)null).Rows[0];
            Assert.Equal("选出'偶数'", row["QuestionContent"]);
            Assert.Contains("Answer:\"B、D\"", q.GetQuestion(q.Query((string)null), 0));

            ht["QuestionTypeName"] = "没有";
            // An unknown category name makes the import return -100.
            Assert.Equal(-100, q.Import(ht).Code);
        }

        [Fact]
        public void QueryErrorLog_CurrentUsersRows_AllOrOfOneType()
        {
            // Two rows for the signed-in user and one for another ID; a null type returns both of
            // the user's rows, a type returns only rows of that type.
            Exec("INSERT INTO Wygl_Charge_CalcError(UserID,ChargeItemTypeID) VALUES(" + user + ",'A'),(" + user + ",'B'),(" + (user + 1) + ",'A')");
            Question q = new Question();
            Assert.Equal(2, q.queryErrorLog(null, null).Rows.Count);
            Assert.Equal("B", q.queryErrorLog("", "B").Rows[0]["ChargeItemTypeID"]);
            Assert.Single(q.queryErrorLog(null, "A").Rows);
        }
    }
}
