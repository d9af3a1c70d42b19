/*
 * Tests the question-category and paper-category classes against the database. Each test adds a
 * top category and one child under it, reads both IDs back by name, and then checks renaming,
 * listing, the department query, the tree and deletion. The constructor runs every test as one new
 * user with 1 as the second argument of SignIn, and the department query with @DepartmentID 1 is
 * expected to return both categories. A code of 100 is the success value the tests expect, and
 * -100 with a message is a refused delete.
 */
using System.Collections;
using System.Linq;
using Xunit;

namespace ExamManagerLib.Tests
{
    public class CategoryTests : Host
    {
        public CategoryTests()
        {
            SignIn(User("甲"), 1);
        }

        /// <summary>
        /// Looks a category up by its exact name. Rows[0] throws when no row matches, so call this
        /// only after the Add that creates the category.
        /// </summary>
        static long QuestionTypeID(string name)
        {
            return (long)new QuestionType().Query(" And A.QuestionTypeName='" + name + "'").Rows[0]["ID"];
        }

        static long TestPaperTypeID(string name)
        {
            return (long)new TestPaperType().Query(" And A.TestPaperTypeName='" + name + "'").Rows[0]["ID"];
        }

        [Fact]
        public void QuestionCategories_AddRenameListTreeDelete()
        {
            QuestionType qt = new QuestionType();
            // The second argument is the parent ID: 0 makes a top-level category (the tree later
            // shows it under Root), and the child passes the ID of the top.
            Assert.Equal(100, qt.Add("语文", 0, 1).Code);
            long top = QuestionTypeID("语文");
            Assert.Equal(100, qt.Add("古诗", top, 0).Code);
            long child = QuestionTypeID("古诗");
            Assert.Equal(100, qt.Edit("古诗词", child).Code);

            // FindAll lists the top first and the child after it, and the child already carries
            // the name given by Edit.
            Assert.Equal(new[] { "语文", "古诗词" }, qt.FindAll().Rows.Cast<System.Data.DataRow>().Select(r => r["QuestionTypeName"]));
            // Both categories are found under department 1, the department the constructor signs
            // in with.
            Assert.Equal(2, qt.Query(new Hashtable { { "@DepartmentID", 1 } }).Rows.Count);
            // In the tree the top is the only child of Root and the child sits at Layer 2.
            // findById and findParentById take an int, so the long IDs are cast.
            QuestionTree tree = new QuestionTree();
            Assert.Equal("语文", tree.Root.Childs.Single().Name);
            Assert.Equal("古诗词", tree.findById((int)child).Name);
            Assert.Equal(2, tree.findById((int)child).Layer);
            Assert.Equal(top, tree.findParentById((int)child).ID);

            // Deleting the child, which has nothing below it, succeeds and leaves only the top.
            Assert.Equal(100, qt.Del(child).Code);
            Assert.Equal("语文", qt.FindAll().Rows.Cast<System.Data.DataRow>().Single()["QuestionTypeName"]);
        }

        [Fact]
        public void QuestionCategoryDel_KeepsParentOfChild_RefusesWhenQuestionBelow()
        {
            QuestionType qt = new QuestionType();
            qt.Add("语文", 0, 0);
            long top = QuestionTypeID("语文");
            qt.Add("古诗", top, 0);
            long child = QuestionTypeID("古诗");

            // Deleting a top that still has a child returns 100, yet both rows remain afterwards.
            Assert.Equal(100, qt.Del(top).Code);
            Assert.Equal(2, qt.FindAll().Rows.Count);

            // A kind-4 question under the child makes Del refuse both the child and its parent
            // with -100 and this message, and nothing is removed.
            new Question().Add(new Hashtable { { "QuestionTypeID", child }, { "QuestionKind", 4 }, { "QuestionContent", "默写" } }, new Hashtable());
            foreach (long id in new[] { top, child })
            {
                COSystemLib.ReturnCode rc = qt.Del(id);
                Assert.Equal(-100, rc.Code);
                Assert.Equal("该分类下存在题目，不能删除！", rc.Summary);
            }
            Assert.Equal(2, qt.FindAll().Rows.Count);
        }

        [Fact]
        public void PaperCategories_AddRenameListTreeDelete()
        {
            TestPaperType tt = new TestPaperType();
            Assert.Equal(100, tt.Add("期末", 0, 1).Code);
            long top = TestPaperTypeID("期末");
            Assert.Equal(100, tt.Add("数学", top, 0).Code);
            long child = TestPaperTypeID("数学");
            Assert.Equal(100, tt.Edit("高等数学", child).Code);

            // These are the same checks as for question categories, run on paper categories; the
            // paper tree is not checked for Layer.
            Assert.Equal(new[] { "期末", "高等数学" }, tt.FindAll().Rows.Cast<System.Data.DataRow>().Select(r => r["TestPaperTypeName"]));
            Assert.Equal(2, tt.Query(new Hashtable { { "@DepartmentID", 1 } }).Rows.Count);
            TestPaperTree tree = new TestPaperTree();
            Assert.Equal("期末", tree.Root.Childs.Single().Name);
            Assert.Equal("高等数学", tree.findById((int)child).Name);
            Assert.Equal(top, tree.findParentById((int)child).ID);

            Assert.Equal(100, tt.Del(child).Code);
            Assert.Equal("期末", tt.FindAll().Rows.Cast<System.Data.DataRow>().Single()["TestPaperTypeName"]);
        }

        [Fact]
        public void PaperCategoryDel_KeepsParentOfChild_RefusesWhenPaperBelow()
        {
            TestPaperType tt = new TestPaperType();
            tt.Add("期末", 0, 0);
            long top = TestPaperTypeID("期末");
            tt.Add("数学", top, 0);
            long child = TestPaperTypeID("数学");

            Assert.Equal(100, tt.Del(top).Code);
            Assert.Equal(2, tt.FindAll().Rows.Count);

            // The paper row is written straight into Exam_TestPaper with the child as its type.
            // Del then refuses both levels with the paper message.
            Exec("INSERT INTO Exam_TestPaper(TestPaperName,TestPaperTypeID,ExamEndDate) VALUES('卷',"
                 + child + ",NOW())");
            foreach (long id in new[] { top, child })
            {
                COSystemLib.ReturnCode rc = tt.Del(id);
                Assert.Equal(-100, rc.Code);
                Assert.Equal("该分类下存在试卷，不能删除！", rc.Summary);
            }
            Assert.Equal(2, tt.FindAll().Rows.Count);
        }
    }
}
