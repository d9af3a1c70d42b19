/*
 * Tests the TestPaper class against a database set up by the Host base. Every test starts from the
 * constructor's fixture: one signed-in user, one category and three questions, two of kind 1 and
 * one of kind 4. Each test builds papers with AddPaper, passing draw rules joined by "§", then
 * checks the outcome through TestPaper's own query methods and through raw SQL run by Scalar and
 * Exec. Counts and scores asserted below, such as the two kind-1 questions available for drawing,
 * depend on that fixture.
 */
using System.Collections;
using System.Data;
using System.Linq;
using Xunit;

namespace ExamManagerLib.Tests
{
    public class TestPaperTests : Host
    {
        /// <summary>
        /// Set once per test instance by the constructor and read by every test as the owning user
        /// and the question category.
        /// </summary>
        readonly long user, type;

        public TestPaperTests()
        {
            user = User("甲");
            SignIn(user, 1);
            type = Category("语文", 1);
            // The option starting with an asterisk is the correct one. The shuffle test relies on
            // this when it expects the first question's answer to be the second option and the
            // second question's answer to be the first.
            AddQuestion(type, 1, "单选一", "甲", "*乙", "丙");
            AddQuestion(type, 1, "单选二", "*甲", "乙");
            AddQuestion(type, 4, "问答");
        }

        static object[] Column(DataTable dt, string column)
        {
            // Returns the values in row order with DBNull left as is, so one array comparison
            // checks both ordering and missing values.
            return dt.Rows.Cast<DataRow>().Select(r => r[column]).ToArray();
        }

        [Fact]
        public void Add_DrawsByRules_RelatesUsers_MessagesTestees()
        {
            long other = User("乙");
            // Two rules, each drawing one question, one of kind 1 and one of kind 4; both users
            // are listed as testees.
            long id = AddPaper("期中", Rule(0, 1, 1) + "§" + Rule(1, 4, 1), user + "," + other, 0);
            Assert.Equal("2#2", LastAdd);
            // The total is the sum of the per-kind scores read back below: 2 for kind 1 plus 8 for
            // kind 4 gives 10.
            Assert.Equal(10m, Scalar("SELECT TotalPaperScore FROM Exam_TestPaper WHERE ID=" + id));
            Assert.Equal(user, Scalar("SELECT CheckUserID FROM Exam_TestPaper WHERE ID=" + id));
            Assert.Equal(6L, Scalar("SELECT COUNT(*) FROM Office_RelateUser WHERE RelateID=" + id + " AND TypeID=1"));
            // One timed message per testee, so two testees give two messages.
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM System_TimeMessage WHERE Content='试卷(期中)需要您参加考试'"));

            TestPaper tp = new TestPaper();
            Assert.Equal(new object[] { "所有", "所有" }, Column(tp.QueryMethodRow(id), "QuestionTypeName"));
            Assert.Equal(new object[] { "单选题", "问答题" }, Column(tp.QueryQuestionMethod(id), "QuestionKindName"));
            Assert.Equal(new object[] { 2m, System.DBNull.Value, System.DBNull.Value, 8m }, Column(tp.QueryQuestionKind(id), "Score"));
            // Without an id the kind list still has four rows, the same kinds as the
            // paper-specific call above.
            Assert.Equal(4, tp.QueryQuestionKind().Rows.Count);
            // Asks for five kind-1 questions when only two exist in the bank.
            AddPaper("空卷", Rule(0, 1, 5));
            Assert.Equal("2#5", LastAdd);
        }

        [Fact]
        public void Edit_RedrawsUntilAnExamStarted_BasicDataOnly()
        {
            long id = AddPaper("期中", Rule(0, 1, 1));
            TestPaper tp = new TestPaper();
            // The item table sets the kind-1 score to 3. After two questions are redrawn, the
            // expected total is 2 × 3 = 6.
            Hashtable htItem = new Hashtable { { "Score0", 3 }, { "QuestionKind0", 1 }, { "OrderID0", 1 }, { "AchievementUserID", user }, { "ReportUserID", user } };
            Assert.Equal("2#2", tp.Edit(new Hashtable { { "TestPaperName", "期中改" } }, htItem, Rule(0, 1, 2), id));
            Assert.Equal(6m, Scalar("SELECT TotalPaperScore FROM Exam_TestPaper WHERE ID=" + id));

            // A user exam row now exists for this paper. After it, the redraw Edit returns "0#0",
            // the content stays at two rows and only the name changes.
            Exec("INSERT INTO Exam_UserTestPaper(UserID,TestPaperID,PaperCountID,TestStatus) VALUES(" + user + "," + id + ",1,3)");
            Assert.Equal("0#0", tp.Edit(new Hashtable { { "TestPaperName", "期中再改" } }, htItem, Rule(0, 1, 1), id));
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM Exam_TestPaperContent WHERE TestPaperID=" + id));
            Assert.Equal("期中再改", Scalar("SELECT TestPaperName FROM Exam_TestPaper WHERE ID=" + id));

            // The basic-data overload returns code 100 and leaves the drawn content untouched.
            Assert.Equal(100, tp.Edit(new Hashtable { { "TestPaperName", "期末" }, { "Remark", "" }, { "CheckUserID", user.ToString() } }, id).Code);
            Assert.Equal("期末", tp.Query(" And A.ID=" + id).Rows[0]["TestPaperName"]);
            Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM Exam_TestPaperContent WHERE TestPaperID=" + id));
            Assert.Equal(id, tp.QueryTestPapers(null).Rows.Cast<DataRow>().Single()["ID"]);
            // After three edits there is still exactly one performance relation row, so repeated
            // edits do not pile up rows.
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Office_RelateUser WHERE TableName='Exam_TestPaper_Performance' AND RelateID=" + id));
        }

        [Fact]
        public void QuestionMethods_AddListDelete()
        {
            // An empty rule string gives a paper with no draw rules, so every method row here
            // comes from QuestionMethodAdd.
            long id = AddPaper("期中", "");
            TestPaper tp = new TestPaper();
            Hashtable ht = new Hashtable { { "TestPaperID", id }, { "QuestionTypeID", type }, { "KnowledgePoints", "" }, { "DifficultyLevel", "" }, { "QuestionKind", 4 }, { "QuestionCount", 1 } };
            Assert.Equal(100, tp.QuestionMethodAdd(ht).Code);
            DataTable dt = tp.QueryQuestionMethod(id);
            Assert.Equal("语文", dt.Rows[0]["QuestionTypeName"]);
            Assert.Equal("语文", tp.QueryMethodRow(id).Rows[0]["QuestionTypeName"]);
            Assert.Equal(100, tp.QuestionMethodDel(dt.Rows[0]["ID"].ToString()).Code);
            Assert.Empty(tp.QueryQuestionMethod(id).Rows);
        }

        [Fact]
        public void Lists_AndLookups()
        {
            long id = AddPaper("期中考试", Rule(0, 4, 1), user.ToString());
            Exec("UPDATE Exam_TestPaper SET CourseID=9 WHERE ID=" + id);
            AddPaper("停用卷", "");
            Exec("UPDATE Exam_TestPaper SET PaperStatus=0 WHERE TestPaperName='停用卷'");
            TestPaper tp = new TestPaper();
            // The disabled paper is listed before the enabled one.
            Assert.Equal(new object[] { "停用", "启用" }, Column(tp.Query((string)null), "PaperStatusName"));
            Assert.Equal("甲", tp.Query(" And A.ID=" + id).Rows[0]["CheckUserName"]);
            // The name filter matches on part of the name: "期中" finds "期中考试" but not "停用卷".
            Assert.Equal("期中考试", tp.Query(new Hashtable { { "@TestPaperName", "期中" } }).Rows.Cast<DataRow>().Single()["TestPaperName"]);
            // The disabled paper is left out, so only the enabled paper is returned.
            Assert.Equal(id, tp.QueryTestPapers(null).Rows.Cast<DataRow>().Single()["ID"]);
            // The lookup also matches a fragment from the middle of the name.
            Assert.Equal(id.ToString(), tp.GetTestPaperID("中考"));
            Assert.True(tp.IsTestee(id.ToString()));
            // Stays empty until a user exam row exists; after the insert below, the essay question
            // is returned.
            Assert.Empty(tp.GetSubjectivesForImport(id.ToString()).Rows);

            long exam = Exec("INSERT INTO Exam_UserTestPaper(UserID,TestPaperID,PaperCountID,TestStatus) VALUES(" + user + "," + id + ",1,2)");
            // Both papers are listed. The paper without an exam row shows DBNull in UID and comes
            // first.
            Assert.Equal(new object[] { System.DBNull.Value, exam }, Column(tp.MyQuery(null), "UID"));
            Assert.Equal("问答", tp.GetSubjectivesForImport(id.ToString()).Rows[0]["QuestionContent"]);
            Assert.Equal(exam, tp.Exam(id).Rows.Cast<DataRow>().Single()["UID"]);
            Assert.Equal(id, tp.CourseExam(9).Rows.Cast<DataRow>().Single()["ID"]);
            Assert.Equal(2, tp.LoadExam(new Hashtable { { "@Flag", "TestPaper" }, { "@TestPaperID", id } }).Rows[0]["TestStatus"]);
        }

        [Fact]
        public void GetPaperContent_ViewMode_ShuffledItemsKeepAnswerLetters()
        {
            long id = AddPaper("期中", Rule(0, 1, 2) + "§" + Rule(1, 4, 1));
            Exec("UPDATE Exam_TestPaper SET QuestionRandom=1, QuestionItemRandom=1 WHERE ID=" + id);
            TestPaper tp = new TestPaper();
            // Set reads the random flags from the row updated just above.
            tp.config.Set(id);
            Assert.True(tp.config.QuestionRandom && tp.config.QuestionItemRandom);
            // Shuffling is random, so the checks run eight times and must pass for whatever order
            // comes out.
            for (int n = 0; n < 8; n++)
            {
                string json = new TestPaper { config = { QuestionItemRandom = true, QuestionRandom = true } }.GetPaperContent(id, 1);
                Assert.StartsWith("{TestPaper:[{KindName:\"单选题\",KindID:\"1\",Remark:\"\",Question:[{ID:", json);
                Assert.Contains("KindName:\"问答题\"", json);
                Assert.Contains("Answer:\"参考答案\"", json);
                foreach (string q in new[] { "单选一", "单选二" })
                {
                    // The question's option texts are read in the order shown. The position of the
                    // correct text gives the letter the answer must carry; for example, if the
                    // correct option is shown first, the answer must be "A".
                    string part = json.Substring(json.IndexOf("QuestionContent:\"" + q));
                    string items = part.Substring(part.IndexOf("Item:[") + 6);
                    string[] texts = items.Substring(0, items.IndexOf(']')).Split('}').Where(s => s.Contains("QuestionContent")).Select(s => s.Split('"')[1]).ToArray();
                    string right = q == "单选一" ? "乙" : "甲";
                    string letter = "ABC"[System.Array.IndexOf(texts, right)].ToString();
                    Assert.Contains("Answer:\"" + letter + "\"", part.Substring(0, part.IndexOf("Item:[")));
                }
            }
            // With load-time randomising on, both questions still appear in the content.
            TestPaper loaded = new TestPaper { config = { QuestionRandom = true, IsLoadRandom = true } };
            Assert.Contains("QuestionContent:\"问答\"", loaded.GetPaperContent(id, 1));
            Assert.Contains("QuestionContent:\"单选一\"", loaded.GetPaperContent(id, 1));
            // A paper with no rules yields an empty TestPaper array.
            Assert.Equal("{TestPaper:[]}", tp.GetPaperContent(AddPaper("空卷", ""), 1));
        }

        [Fact]
        public void QuestionAutoChange_GivenOrDrawn()
        {
            long id = AddPaper("期中", Rule(0, 1, 1) + "§" + Rule(1, 4, 1));
            long single = (long)Scalar("SELECT C.ID FROM Exam_TestPaperContent C JOIN Exam_Question Q ON Q.ID=C.QuestionID WHERE Q.QuestionKind=1 AND C.TestPaperID=" + id);
            long essay = (long)Scalar("SELECT C.ID FROM Exam_TestPaperContent C JOIN Exam_Question Q ON Q.ID=C.QuestionID WHERE Q.QuestionKind=4 AND C.TestPaperID=" + id);
            long drawn = (long)Scalar("SELECT QuestionID FROM Exam_TestPaperContent WHERE ID=" + single);
            // Removes the kind-1 score row and gives every other question a score of 9, so a
            // replacement takes its score from the question itself.
            Exec("DELETE FROM Exam_TestPaperQuestionKind WHERE QuestionKind=1; UPDATE Exam_Question SET Score=9 WHERE ID<>" + drawn);
            TestPaper tp = new TestPaper();

            // Passing 0 asks for a drawn replacement. The only other kind-1 question is the one
            // candidate, and it brings its score of 9.
            Assert.Equal(100, tp.QuestionAutoChange(single, 0).Code);
            Assert.NotEqual(drawn, Scalar("SELECT QuestionID FROM Exam_TestPaperContent WHERE ID=" + single));
            Assert.Equal(9m, Scalar("SELECT QuestionScore FROM Exam_TestPaperContent WHERE ID=" + single));
            // No other kind-4 question exists in the bank, so the swap fails with -90.
            COSystemLib.ReturnCode rc = tp.QuestionAutoChange(essay, 0);
            Assert.Equal(-90, rc.Code);
            Assert.Equal("题库中没有可更换的试题", rc.Summary);

            // A given question of a different kind is refused with -91.
            rc = tp.QuestionAutoChange(single, (long)Scalar("SELECT ID FROM Exam_Question WHERE QuestionKind=4"));
            Assert.Equal(-91, rc.Code);
            Assert.Equal("新试题必须和原试题题型一致", rc.Summary);
            // Naming the original question restores it, along with its own stored score of 5.
            Assert.Equal(100, tp.QuestionAutoChange(single, drawn).Code);
            Assert.Equal(drawn, Scalar("SELECT QuestionID FROM Exam_TestPaperContent WHERE ID=" + single));
            Assert.Equal(5m, Scalar("SELECT QuestionScore FROM Exam_TestPaperContent WHERE ID=" + single));
        }
    }
}
