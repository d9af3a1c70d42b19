/*
 * Reads exam papers and their question kinds, question-selection methods, generated content and
 * user answers from SQL Server, and renders one paper set as a JavaScript object literal for the
 * exam page. Query methods append a caller-supplied SQL condition after "Where 1=1", so conditions
 * must start with " And" and use the aliases of the query they go to. GetPaperContent loads
 * content, option, answer and kind tables, groups questions by kind, and goes through
 * GetIndexQuestion or GetRoundQuestion, then GetQuestionJson, GetQuestionItem and GetUserAnswer.
 * The config object and ExamFlag must be set on the same instance before that call. Add and Edit
 * each send one transaction batch that writes the paper row, kind scores, methods and related
 * users, runs the content-generation procedure and returns "TotalQuestion#QuestionCount".
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using System.Text.RegularExpressions;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;

namespace ExamManagerLib
{
    /// <summary>
    /// Business object bound to the Exam_TestPaper table; all database work goes through the
    /// DataSource inherited from BusinessBase.
    /// </summary>
    public class TestPaper : BusinessBase
    {
        /// <summary>
        /// Selects which answer fields GetQuestionJson writes: 0 writes an empty TesterAnswer, 1
        /// writes the tester's saved and temporary answers, 2 writes the scoring fields. Any other
        /// value writes none of these.
        /// </summary>
        public int ExamFlag = 0;
        /// <summary>
        /// Per-instance display settings. GetPaperContent, GetQuestionItem and the shuffle helpers
        /// read them, so they must be filled before rendering.
        /// </summary>
        public Config config = new Config();
        public class Config
        {
            /// <summary>
            /// Copies the two shuffle flags from the paper's row. When no row matches, the flags
            /// keep their earlier values. IsLoadRandom and UserTestPaperID are not touched here.
            /// </summary>
            public void Set(Int64 TestPaperID)
            {
                // A nested class holds no reference to the outer instance, so it builds its own
                // TestPaper to run the query.
                DataTable dt = new TestPaper().Query(" And A.ID="+ TestPaperID.ToString());
                if (dt.Rows.Count > 0)
                {
                    // Only the text "1" turns a flag on; a NULL column reads as an empty string
                    // and gives false.
                    QuestionRandom = dt.Rows[0]["QuestionRandom"].ToString().Equals("1");
                    QuestionItemRandom = dt.Rows[0]["QuestionItemRandom"].ToString().Equals("1");
                }
            }
            /// <summary>
            /// Picks whose answers GetPaperContent merges into each question, through the
            /// A.UserTestPaperID filter on the answer query.
            /// </summary>
            public Int64 UserTestPaperID = 0;
            public bool QuestionRandom = false;
            public bool QuestionItemRandom = false;
            /// <summary>
            /// Read only when QuestionRandom is true: true keeps the stored content order, false
            /// reshuffles the questions on every render.
            /// </summary>
            public bool IsLoadRandom = false;
            public DataRow UserTestPaper;
            public StringBuilder Questions = new System.Text.StringBuilder();
            public StringBuilder ItemS = new System.Text.StringBuilder();
        }

        /// <summary>
        /// Hands the table name to BusinessBase.
        /// </summary>
        public TestPaper()
            : base("Exam_TestPaper")
        { }

        /// <summary>
        ///  按条件查询试卷数据
        /// </summary>
        /// <param name="Conditon">查询条件</param>
        /// <returns></returns>
        public DataTable Query(string Conditon)
        {
            // Joins paper type, checking user and department and adds a status label column. A
            // null condition returns every paper, newest OrderID first and then highest ID. The
            // condition may refer to aliases A, B, U and D.
            string sqlCommand = @" Select A.* ,B.TestPaperTypeName,
Case When A.PaperStatus=1 Then '启用' Else '停用' End As PaperStatusName,
U.UserName As CheckUserName, 
D.DepartmentName,D.AncestorName
 From Exam_TestPaper A  WITH(NOLOCK) 
 Left Join Exam_TestPaperType B  WITH(NOLOCK) On A.TestPaperTypeID=B.ID 
 Left Join System_Users U  WITH(NOLOCK) On A.CheckUserID=U.UserID 
 Left Join System_Department D  WITH(NOLOCK) On A.DepartmentID=D.DepartmentID 
 Where 1=1 
"
                + ((Conditon != null) ? Conditon : "") + "  Order by A.OrderID Desc ,A.ID Desc ";
            DataTable dt = new System.Data.DataTable();
            DataSource.Query(sqlCommand, null, dt);
            return dt;
        }


        /// <summary>
        ///  按条件查询试卷数据
        /// </summary>
        /// <param name="Conditon">查询条件</param>
        /// <returns></returns>
        public DataTable QueryTestPapers(string Conditon)
        {
            // The inner join keeps only papers where the logged-in user has an Office_RelateUser
            // row with TableName 'Exam_TestPaper_Report'. Add and Edit write those rows from
            // htItem["ReportUserID"]. The condition may refer to alias T, and rows are ordered by
            // exam start date.
            string sqlCommand = @"Select T.ID,T.TestPaperName,T.ExamBeginDate,T.ExamEndDate,T.PaperStatus,T.CreateTime,
Case When T.PaperStatus=1 Then '启用' Else '停用' End As PaperStatusName
 From Exam_TestPaper T  WITH(NOLOCK) 
 Inner Join Office_RelateUser R  WITH(NOLOCK) On T.ID=R.RelateID And R.TableName='Exam_TestPaper_Report' AND R.CID=" + SystemUsers.UserID + @"
 Where 1=1 
"
                + ((Conditon != null) ? Conditon : "") + "  Order by T.ExamBeginDate ";
            DataTable dt = new DataTable();
            DataSource.Query(sqlCommand, null, dt);
            return dt;
        }

        /// <summary>
        /// 按条件查询考试数据
        /// </summary>
        /// <param name="ht">查询条件参数</param>
        /// <returns></returns>
        public DataTable Query(Hashtable ht)
        {
            // Hashtable.Add throws if the key is already present, so callers must not put @UserID
            // or @TempDepartmentID in ht themselves. The department comes from the session.
            ht.Add("@UserID", SystemUsers.UserID);
            ht.Add("@TempDepartmentID", System.Web.HttpContext.Current.Session["DepartmentID"]);
            // Every remaining entry of ht becomes a parameter of the Exam_TestPaper_Query
            // procedure.
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();
            DataSource.RunProc("Exam_TestPaper_Query", pl , dt);
            return dt;
        }

        /// <summary>
        /// 按条件加载考试试卷数据
        /// </summary>
        /// <param name="ht">查询条件参数</param>
        /// <returns></returns>
        public DataTable LoadExam(Hashtable ht)
        {
            // Unlike Query(Hashtable), a caller-supplied @UserID is kept, so papers can be loaded
            // for another user. Only a missing entry falls back to the logged-in user.
            if (ht["@UserID"] == null)
                ht.Add("@UserID", SystemUsers.UserID);
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();
            DataSource.RunProc("Exam_TestPaper_ExamLoad", pl, dt);
            return dt;
        }

        /// <summary>
        ///  按条件查询当前登录用户试卷数据
        /// </summary>
        /// <param name="Conditon">查询条件</param>
        /// <returns></returns>
        public DataTable MyQuery(string Conditon)
        {
            string sqlCommand = @" Select A.*,B.ID As UID,B.TestStatus,B.ExamBeginDate As TestBeginTime,B.PlanExamBeginDate,B.PlanExamEndDate  
 From Exam_TestPaper A  WITH(NOLOCK) 
 Left Join Exam_UserTestPaper B  WITH(NOLOCK) ON A.ID=B.TestPaperID And B.UserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() + @" 
 Where 1=1 
"
                + ((Conditon != null) ? Conditon : "") + "  Order by A.OrderID Desc ,A.ID Desc ";
            DataTable dt = new DataTable();
            DataSource.Query(sqlCommand, null, dt);
            return dt;
        }

        /// <summary>
        ///  按条件加载考试课程试卷
        /// </summary>
        /// <param name="CourseID">课程ID</param>
        /// <returns></returns>
        public DataTable CourseExam(Int64 CourseID)
        {
            // Passes Flag "Course" with the course ID to LoadExam, which adds the current user as
            // @UserID.
            Hashtable ht=new System.Collections.Hashtable();
            ht.Add("@Flag", "Course");
            ht.Add("@CourseID", CourseID);
            DataTable dt = new TestPaper().LoadExam(ht);
            return dt;
        }

        /// <summary>
        ///  按条件加载考试试卷
        /// </summary>
        /// <param name="TestPaperID">ID</param>
        /// <returns></returns>
        public DataTable Exam(Int64 TestPaperID)
        {
            // Same as CourseExam, but with Flag "TestPaper" and the paper ID as the key.
            Hashtable ht = new System.Collections.Hashtable();
            ht.Add("@Flag", "TestPaper");
            ht.Add("@TestPaperID", TestPaperID);
            DataTable dt = new TestPaper().LoadExam(ht);
            return dt;
        }


        /// <summary>
        ///  查询试卷题型
        /// </summary>
        /// <returns></returns>
        public DataTable QueryQuestionKind()
        {
            // Lists every System_ParamValue row of type 104035 as a kind ID and name, in OrderID
            // order. GetKind, QueryPaperContent and QueryQuestionMethod join the same type to name
            // kinds.
            string sqlCommand = @" Select A.ParamValueName As QuestionKindName,A.ParamValueID As QuestionKindID 
 From System_ParamValue A  WITH(NOLOCK) 
 Where A.ParamTypeID=104035 
  Order by A.OrderID ";
            DataTable dt = new DataTable();
            DataSource.Query(sqlCommand, null, dt);
            return dt;
        }


        /// <summary>
        ///  查询试卷题型设置
        /// </summary>
        /// <param name="TestPageID"></param>
        /// <returns></returns>
        public DataTable QueryQuestionKind(Int64 TestPageID)
        {
            // The left join keeps every kind. Score, OrderID and Remark come back NULL for kinds
            // this paper has no Exam_TestPaperQuestionKind row for. Add and Edit write those rows
            // from the Score{i}, QuestionKind{i} and OrderID{i} entries of htItem.
            string sqlCommand = @" Select A.ParamValueName As QuestionKindName,A.ParamValueID As QuestionKindID,B.Score,B.OrderID,B.Remark 
 From System_ParamValue A  WITH(NOLOCK) 
 Left Join Exam_TestPaperQuestionKind B  WITH(NOLOCK) On A.ParamValueID=B.QuestionKind And B.TestPaperID="+ TestPageID.ToString() +@"
 Where A.ParamTypeID=104035 
  Order by A.OrderID ";
            DataTable dt = new DataTable();
            DataSource.Query(sqlCommand, null, dt);
            return dt;
        }

         /// <summary>
        ///  查询试卷题型设置
        /// </summary>
        /// <param name="TestPageID"></param>
        /// <returns></returns>
        public DataTable QueryMethodRow(Int64 TestPageID)
        {
            // Builds two sets. Rows with NULL MethodIndex are collapsed by Distinct into one row
            // per type, knowledge points and difficulty combination. Rows with an index are kept
            // one per row. Union also drops exact duplicates across both. SQL Server sorts NULLs
            // first in ascending order, so the unindexed group leads. A missing question type gets
            // the fixed fallback label.
            string sqlCommand = @"
Select A.*,
Case When B.QuestionTypeName Is Null Then '所有' Else B.QuestionTypeName End As QuestionTypeName 
 From (
            Select Distinct TestPaperID,QuestionTypeID,KnowledgePoints,DifficultyLevel,Null MethodIndex
From Exam_TestPaperQuestionMethod   WITH(NOLOCK) 
Where MethodIndex Is Null And TestPaperID=" + TestPageID.ToString() + @" 
Union 
Select TestPaperID,QuestionTypeID,KnowledgePoints,DifficultyLevel,MethodIndex
From Exam_TestPaperQuestionMethod  WITH(NOLOCK)  
Where MethodIndex >=0 And TestPaperID=" + TestPageID.ToString() + @" 
) A 
 Left Join Exam_QuestionType B  WITH(NOLOCK) On A.QuestionTypeID=B.ID 
 Order By A.MethodIndex 
";
        
            DataTable dt = new DataTable();
            DataSource.Query(sqlCommand, null, dt);
            return dt;
        }

        /// <summary>
        ///  查询试卷组题方式
        /// </summary>
        /// <param name="TestPageID"></param>
        /// <returns></returns>
        public DataTable QueryQuestionMethod(Int64 TestPageID)
        {
            // Returns every method row of the paper in MethodIndex then ID order. When the type or
            // kind join finds no match, such as a QuestionTypeID with no type row, the fixed
            // fallback label is used instead of a name.
            string sqlCommand = @" Select A.*, 
 Case When B.QuestionTypeName Is Null Then '所有' Else B.QuestionTypeName End As QuestionTypeName, 
 Case When P.ParamValueName Is Null Then '所有' Else P.ParamValueName End As QuestionKindName 
 From Exam_TestPaperQuestionMethod A  WITH(NOLOCK) 
 Left Join Exam_QuestionType B  WITH(NOLOCK) On A.QuestionTypeID=B.ID 
 Left Join System_ParamValue P  WITH(NOLOCK) On P.ParamTypeID=104035 And A.QuestionKind=P.ParamValueID 
 Where A.TestPaperID=" + TestPageID.ToString()+ @" 
 Order By A.MethodIndex,A.ID 
";
           
            DataTable dt = new DataTable();
            DataSource.Query(sqlCommand, null, dt);
            return dt;
        }

        /// <summary>
        ///  查询试卷试题内容
        /// </summary>
        /// <returns></returns>
        public DataTable QueryPaperContent(string Conditon)
        {
            // The condition filters alias A, which is Exam_TestPaperContent. B supplies the
            // question text, kind, answer and TempAnswer, C supplies the paper's per-kind remark,
            // and P supplies the kind name. The sort (paper kind order, kind order, difficulty,
            // content ID) is the order GetIndexQuestion keeps.
            string sqlCommand = @" Select A.*,P.ParamValueName As QuestionKindName,B.QuestionKind,C.Remark,B.QuestionContent,A.QuestionScore, 
B.QuestionKind,B.Answer,B.TempAnswer 
From Exam_TestPaperContent A  WITH(NOLOCK) 
Left Join Exam_Question B  WITH(NOLOCK) On A.QuestionID=B.ID
Left Join Exam_TestPaperQuestionKind C  WITH(NOLOCK) On A.TestPaperID=C.TestPaperID  And B.QuestionKind=C.QuestionKind 
Left Join System_ParamValue P  WITH(NOLOCK) On P.ParamTypeID=104035 And B.QuestionKind=P.ParamValueID 
Where 1=1 
"
                + ((Conditon != null) ? Conditon : "") + @"  Order By C.OrderID,P.OrderID,B.DifficultyLevel,A.ID 
";
            DataTable dt = new DataTable();
            DataSource.Query(sqlCommand, null, dt);
            return dt;
        }


        /// <summary>
        ///  系统交换试题
        /// </summary>
        /// <returns></returns>
        public ReturnCode QuestionAutoChange(Int64 ID, Int64 QuestionID)
        {
            // Asks the procedure to replace the question on content row ID for the session user.
            // Any exception is caught and returned as Code -999 with the exception message.
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@UserID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());
                pl.addParameter("@ID", SqlDbType.BigInt, 0, ID.ToString());
                pl.addParameter("@TempDepartmentID", SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["DepartmentID"]);
                // A zero or negative QuestionID leaves @NewQuestionID out, so the procedure
                // receives no replacement question.
                if (QuestionID > 0)
                    pl.addParameter("@NewQuestionID", SqlDbType.BigInt, 0, QuestionID.ToString());

                rc = DataSource.RunProc("HumanResource_Exam_TestPaperContentAutoChange", pl);
                pl.clareParameters();
                // Only codes -90 and -91 get their Summary replaced with a message text. Any other
                // code keeps what the procedure returned.
                if (rc.Code == -90)
                    rc.Summary = "题库中没有可更换的试题";
                if (rc.Code == -91)
                    rc.Summary = "新试题必须和原试题题型一致";
            }
            catch (Exception ex)
            {
                rc.Code = -999;
                rc.Summary = ex.Message;
            }
            return rc;
        }

        /// <summary>
        /// 获得试卷中指定试卷数的试题类别
        /// </summary>
        /// <param name="TestPaperID"></param>
        /// <param name="PaperCountID"></param>
        /// <returns></returns>
        public DataTable GetKind(Int64 TestPaperID,Int64 PaperCountID)
        {
            // Returns the kinds that have at least one question in set PaperCountID of the paper:
            // the inner Exists ties Exam_Question to that set's content rows, and the outer one
            // ties the kind to those questions. Kinds with no paper setting have a NULL C.OrderID
            // and sort first. The remark is NULL for them.
            string sqlCommand = @"Select P.ParamValueID KindID,P.ParamValueName KindName,C.Remark 
From System_ParamValue P  WITH(NOLOCK) 
Left Join Exam_TestPaperQuestionKind C  WITH(NOLOCK) On C.TestPaperID=@TestPaperID And P.ParamValueID=C.QuestionKind
Where P.ParamTypeID='104035' 
And Exists(
Select 1 From Exam_Question Q  WITH(NOLOCK) Where Exists(
  Select 1 From Exam_TestPaperContent T WITH(NOLOCK) Where T.TestPaperID=@TestPaperID And T.PaperCountID=@PaperCountID And T.QuestionID=Q.ID
) And Q.QuestionKind=P.ParamValueID 
) 
 Order By C.OrderID,P.OrderID";
            // Unlike most queries here, the two IDs are bound as parameters, and the list is
            // cleared after the query runs.
            ParameterList pl = new ParameterList();
            pl.addParameter("@TestPaperID", SqlDbType.BigInt, 0, TestPaperID);
            pl.addParameter("@PaperCountID", SqlDbType.BigInt, 0, PaperCountID);
            DataTable dt = new DataTable();
            DataSource.Query(sqlCommand, pl, dt);
            pl.clareParameters();
            return dt;
        }
       
        /// <summary>
        /// 加载试卷试题
        /// </summary>
        /// <param name="TestPaperID">试卷ID</param>
        /// <param name="PaperCountID">试卷套数</param>
        /// <returns></returns>
        public string GetPaperContent(Int64 TestPaperID, Int64 PaperCountID)
        {
            // Both filter lines use alias A, so the same text can be reused in the option
            // subquery, where the content table is also aliased A.
            string Conditon = " And A.TestPaperID=" + TestPaperID.ToString() +@" 
";
            Conditon += " And A.PaperCountID=" + PaperCountID.ToString() +@" 
";
            DataTable dt = new TestPaper().QueryPaperContent(Conditon);
            // Loads the option rows of every question in this set in one query. GetQuestionItem
            // then picks each question's options out of this table in memory.
            DataTable dtItem = new Question().QueryItem(" And A.QuestionID IN(Select QuestionID From Exam_TestPaperContent A WITH(NOLOCK) Where 1=1 " + Conditon + @") 
");
            // config.UserTestPaperID must already be set, because it chooses whose answers fill
            // the TesterAnswer and scoring fields.
            DataTable dtAnswer = (new UserTestPaperAnser()).Query(" And A.UserTestPaperID=" + config.UserTestPaperID.ToString()+ @" 
");
            // The kind table drives the outer loop, so a kind without questions in this set
            // produces no group at all.
            DataTable dtKind = GetKind(TestPaperID, PaperCountID);

            // Keys are written without quotes:
            // {TestPaper:[{KindName:"…",KindID:"…",Remark:"…",Question:[{…},…]},…]}.
            StringBuilder sb = new StringBuilder();
            sb.Append("{TestPaper:[");
            // Running zero-based question number carried across kinds. If the first kind has 3
            // questions, the second kind starts at j=3 and shows its first question as Index 4.
            int j = 0;
            for (int i = 0, l = dtKind.Rows.Count; i < l; i++)
            {
                sb.Append("{");
                // Double quotes are backslash-escaped before PublicFunction.ToHtml runs. A NULL
                // remark renders as an empty string.
                sb.Append("KindName:\"" + PublicFunction.ToHtml(dtKind.Rows[i]["KindName"].ToString().Replace("\"", "\\\"")) + "\",");
                sb.Append("KindID:\"" + PublicFunction.ToHtml(dtKind.Rows[i]["KindID"].ToString().Replace("\"", "\\\"")) + "\",");
                sb.Append("Remark:\"" + PublicFunction.ToHtml(dtKind.Rows[i]["Remark"].ToString().Replace("\"", "\\\"")) + "\",");
                sb.Append("Question:[");
                // Picks this kind's content rows by comparing QuestionKind with the kind ID taken
                // from dtKind.
                DataRow[] dr = dt.Select("QuestionKind='" + dtKind.Rows[i]["KindID"].ToString()+@"'");
                if (config.QuestionRandom)
                {//乱序试题
                    if (config.IsLoadRandom)
                    {//按抽到的顺序加载
                        sb.Append(GetIndexQuestion(dr, dtItem, dtAnswer, j));
                    }
                    else
                    {//重新排序
                        sb.Append(GetRoundQuestion(dr, dtItem, dtAnswer, j));
                    }
                }
                else
                {//顺序显示题库
                    sb.Append(GetIndexQuestion(dr, dtItem, dtAnswer, j));
                }
                // Advances by the number of rows in the kind whatever order they were shown in, so
                // numbering stays continuous.
                j = j + dr.Length;
                sb.Append("]");
                sb.Append("},");
            }
            // Strips the comma after the last kind group. With no kinds the result is
            // {TestPaper:[]}.
            if (dtKind.Rows.Count > 0)
                sb.Remove(sb.ToString().Length - 1, 1);
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// 加载答案
        /// </summary>
        /// <param name="TestPaperContentID"></param>
        /// <param name="dtAnswer"></param>
        /// <param name="TesterID"></param>
        /// <param name="TesterAnswer"></param>
        /// <param name="TesterScore"></param>
        /// <param name="IsCorrect"></param>
        /// <param name="IsCheck"></param>
        public void GetUserAnswer(string TestPaperContentID
            , DataTable dtAnswer
            ,out string TesterID
            , out string TesterAnswer
            , out string TesterScore
            , out string IsCorrect
            , out string IsCheck
            , out string IsSuspect
            , out string CheckUserName
            , out string ScoreReason)
        {
            // Every output starts as an empty string, so a question without a saved answer renders
            // empty fields rather than failing.
            ScoreReason= TesterID = TesterAnswer = TesterScore = IsCorrect = IsCheck = IsSuspect = CheckUserName = "";
            if (dtAnswer.Rows.Count > 0)
            {
                // Filters by the numeric content ID, and only the first matching row is used.
                DataRow[] drAnswer = dtAnswer.Select(" TestPaperContentID=" + TestPaperContentID);
                if (drAnswer.Length > 0)
                {
                    TesterID = drAnswer[0]["ID"].ToString();
                    TesterAnswer = drAnswer[0]["TesterAnswer"].ToString();
                    TesterScore = drAnswer[0]["TesterScore"].ToString();
                    IsCorrect = drAnswer[0]["IsCorrect"].ToString();
                    IsCheck = drAnswer[0]["IsCheck"].ToString();
                    // Only IsSuspect goes through CNullToInt before becoming text. The other
                    // fields are the raw column text, where DBNull gives an empty string.
                    IsSuspect = PublicFuction.CNullToInt(drAnswer[0]["IsSuspect"].ToString()).ToString();
                    CheckUserName = drAnswer[0]["CheckUserName"].ToString();
                    ScoreReason= drAnswer[0]["ScoreReason"].ToString();
                }
            }
        }

        /// <summary>
        /// 生产试题JSON数据
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="dtItem"></param>
        /// <param name="dtAnswer"></param>
        /// <param name="Index"></param>
        /// <returns></returns>
        public string GetQuestionJson(DataRow dr, DataTable dtItem, DataTable dtAnswer, int Index)
        {
            // Returns the body of one question object without braces. Callers add "{" and "}"
            // around it, and the last field, Item, carries no trailing comma for that reason.
            StringBuilder sb = new StringBuilder();
            // ID and QuestionID are written unquoted, as numbers.
            sb.Append("ID:" + dr["ID"].ToString() + ",");
            // Index is zero-based on input and shown one-based.
            sb.Append("Index:" + (Index + 1) + ",");
            sb.Append("QuestionID:" + dr["QuestionID"].ToString() + ",");
            sb.Append("QuestionKind:\"" + PublicFunction.ToHtml(dr["QuestionKind"].ToString().Replace("\"", "\\\"")) + "\",");
            sb.Append("QuestionContent:\"" + PublicFunction.ToHtml(dr["QuestionContent"].ToString().Replace("\"", "\\\"")) + "\",");

            string Answer = string.Empty;
            string QuestionItem=string.Empty;
            // Must run before Answer and QuestionItem are written below. It fills both from the
            // option rows, following config.QuestionItemRandom.
            GetQuestionItem(dr, dtItem, out QuestionItem, out Answer);
            // A TempAnswer of only spaces counts as empty, so IsTempAnswer becomes 0.
            bool IsTempAnswer = (dr["TempAnswer"].ToString().Trim().Length > 0);
            sb.Append("IsTempAnswer:" + (IsTempAnswer ? 1 : 0) + ",");
            string TesterID, TesterAnswer, TesterScore, IsCorrect, IsCheck, IsSuspect, CheckUserName, ScoreReason;
            GetUserAnswer(dr["ID"].ToString(), dtAnswer,out TesterID, out TesterAnswer, out TesterScore, out IsCorrect, out IsCheck, out IsSuspect,out CheckUserName,out ScoreReason);
            // A missing answer row gives an empty IsSuspect, which is written as "0".
            sb.Append("IsSuspect:\"" + (!string.IsNullOrEmpty(IsSuspect) ? IsSuspect : "0") + "\",");
            // Score only has its quotes escaped; it does not go through ToHtml like the other text
            // fields.
            sb.Append("Score:\"" + dr["QuestionScore"].ToString().Replace("\"", "\\\"") + "\",");
            sb.Append("Answer:\"" + PublicFunction.ToHtml(Answer) + "\",");
            sb.Append("CheckUserName:\"" + PublicFunction.ToHtml(CheckUserName) + "\",");
            sb.Append("ScoreReason:\"" + PublicFunction.ToHtml(ScoreReason) + "\",");
            // Only the fields needed for viewing, taking or grading the paper are added.
            switch (ExamFlag)
            { 
                    case 0://试卷查看
                    sb.Append("TesterAnswer:\"\",");
                    break;
                    case 1://试卷考试
                    sb.Append("TesterID:\"" + TesterID + "\",");
                    sb.Append("TempAnswer:\"" + PublicFunction.ToHtml(dr["TempAnswer"].ToString()) + "\",");
                    sb.Append("TesterAnswer:\"" + PublicFunction.ToHtml(TesterAnswer) + "\",");
                    // IsSave is true once the saved answer has any non-space text. For example,
                    // "A" gives true and " " gives false.
                    sb.Append("IsSave:" + (!string.IsNullOrEmpty(TesterAnswer.Trim()) ? "true" : "false")  + ",");
                    break;
                    case 2://试卷阅卷
                    sb.Append("TesterID:\"" + TesterID + "\",");
                    sb.Append("TesterAnswer:\"" + PublicFunction.ToHtml(TesterAnswer) + "\",");
                    sb.Append("TesterScore:\"" + TesterScore + "\",");
                    sb.Append("IsCorrect:\"" + IsCorrect + "\",");
                    sb.Append("IsCheck:\"" + IsCheck + "\",");
                    break;
            }
            // Item is either an option array "[…]", the encoded answer text for an option question
            // that has no option rows, or null.
            sb.Append("Item:" + QuestionItem);
            
            return sb.ToString();
        }

        /// <summary>
        /// 没有乱序
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="dtItem"></param>
        /// <returns></returns>
        private string GetIndexQuestion(DataRow[] dr, DataTable dtItem, DataTable dtAnswer, int Index)
        { 
            // Keeps the order of dr. Index grows by one per row, so the numbering matches row
            // order. An empty dr returns an empty string, leaving an empty Question array.
            StringBuilder sb = new StringBuilder();
            for (int i = 0, l = dr.Length; i < l; i++)
            {
                sb.Append("{");
                sb.Append(GetQuestionJson(dr[i], dtItem, dtAnswer, Index));
                sb.Append("},");
                Index++;
            }
            // Drops the comma after the last question object.
            sb = sb.Length > 0 ? sb.Remove(sb.Length - 1, 1) : sb;
            return sb.ToString();
        }

        /// <summary>
        /// 乱序
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="dtItem"></param>
        /// <param name="dtAnswer"></param>
        /// <param name="Index"></param>
        /// <returns></returns>
        private string GetRoundQuestion(DataRow[] dr, DataTable dtItem, DataTable dtAnswer, int Index)
        { 
            // Shuffles by repeatedly drawing from a comma list of the row positions not yet used.
            // With 3 rows the list starts "0,1,2". Drawing slot 1 renders row 1 and leaves "0,2".
            // The next draw picks from those two, and so on. Index is handed out in output order,
            // so the shown numbers stay 1..n while the rows move.
            StringBuilder sb = new StringBuilder();
            // A new Random with the default seed is made on each call, while GetRoundQuestionItem
            // seeds its own from a new Guid's hash code.
            Random rd = new System.Random();
            StringBuilder sbRemain = new System.Text.StringBuilder();
            int j = 0;
            // Writes "0,1,…,n-1" with no trailing comma. For zero rows it stays empty.
            for (; j < dr.Length; )
            {
                sbRemain.Append(j.ToString() + (j == dr.Length - 1 ? "" : ","));
                j++;
            }
            string[] strAr = sbRemain.ToString().Split(',');
            // Splitting an empty string gives one empty element, so a first element of "" means no
            // positions are left. This also skips the loop when dr is empty.
            for (; strAr.Length > 0 && !strAr[0].Equals(""); )
            {
                // Next(n) returns a slot from 0 to n-1 of the remaining list, not a row number;
                // the slot's text is the row number.
                int i = rd.Next(strAr.Length);
                j = PublicFuction.CNullToInt(strAr[i]);//j为需取的行
                sb.Append("{");
                sb.Append(GetQuestionJson(dr[j], dtItem, dtAnswer, Index));
                // Rebuilds the remaining list without the drawn slot. Blanking the entry and
                // joining the non-empty ones turns ["0","","2"] into "0,2".
                sbRemain.Remove(0, sbRemain.Length);
                strAr[i] = "";
                for (int k = 0; k < strAr.Length; k++)
                {
                    sbRemain.Append((!strAr[k].Equals("") ? strAr[k] + "," : ""));
                }
                sbRemain = sbRemain.Length > 0 ? sbRemain.Remove(sbRemain.Length - 1, 1) : sbRemain;
                strAr = sbRemain.ToString().Split(',');
                // A comma follows every question except the last one; after the last one the loop
                // ends early with a closing brace only.
                if ((strAr.Length > 0 && !strAr[0].Equals("")))
                {
                    sb.Append("},");
                    Index++;
                }
                else
                {
                    sb.Append("}");
                    break;
                }
            }
            return sb.ToString();
        }

       
        /// <summary>
        /// Shuffles one question's option rows the same way as GetRoundQuestion. It returns the
        /// options each followed by a comma, and GetQuestionItem removes the final comma and closes
        /// the array.
        /// </summary>
        private string GetRoundQuestionItem(DataRow dr, DataRow[] drItem, out string Answer)
        {
            // Answer starts as "" when there are options to collect from, and as "null" when there
            // are none.
            Answer = (drItem.Length > 0 ? "" : "null");
            StringBuilder sb = new StringBuilder();
            // Seeding from a fresh Guid's hash code gives each call its own sequence, even for
            // calls made at the same moment.
            Random rd = new System.Random(Guid.NewGuid().GetHashCode());
            StringBuilder sbRemain = new System.Text.StringBuilder();

            int j = 0;
            for (; j < drItem.Length; )
            {
                sbRemain.Append(j.ToString() + (j == drItem.Length - 1 ? "" : ","));
                j++;
            }
            string[] strAr = sbRemain.ToString().Split(',');
            int m = 0;
            for (; strAr.Length > 0 && !strAr[0].Equals("");)
            {
                int i = rd.Next(strAr.Length);
                j = PublicFuction.CNullToInt(strAr[i]);//j为需取的行
                sb.Append("{ID:" + drItem[j]["ID"].ToString() + ",QuestionContent:\"" + PublicFunction.ToHtml(drItem[j]["QuestionContent"].ToString().Replace("\"", "\\\"")) + "\"},");
                if (drItem[j]["IsAnswer"].ToString().Equals("1"))
                {
                    // Kind "3" answers use the correct option's own text. Other kinds add a label
                    // from Question.Answer followed by "、".
                    if (dr["QuestionKind"].ToString().Equals("3"))
                    {//判断题
                        Answer += PublicFunction.ToHtml(drItem[j]["QuestionContent"].ToString().Replace("\"", "\\\""));
                    }
                    else
                    {
                        // m is the display position, not the original row number. If the correct
                        // option, stored third, is drawn first, the label is Question.Answer[0],
                        // which matches where the option is shown.
                        Answer += Question.Answer[m] + "、";
                    }
                }
                // m counts every option placed, correct or not, so it stays in step with the
                // display order.
                m++;
                sbRemain.Remove(0, sbRemain.Length);
                strAr[i] = "";
                for (int k = 0; k < strAr.Length; k++)
                {
                    sbRemain.Append((!strAr[k].Equals("") ? strAr[k] + "," : ""));
                }
                sbRemain = sbRemain.Length > 0 ? sbRemain.Remove(sbRemain.Length - 1, 1) : sbRemain;
                strAr = sbRemain.ToString().Split(',');
            }
            return sb.ToString();
        }

        /// <summary>
        /// 得到试题内容,前辍问题没有乱序,后缀问题有乱序
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="dtItem"></param>
        /// <param name="QuestionItem"></param>
        /// <param name="Answer"></param>
        public void GetQuestionItem(DataRow dr, DataTable dtItem, out string QuestionItem, out string Answer)
        {
            // Both outputs start as the HTML-encoded Answer column. Kinds 1–3 keep this only when
            // the question has no option rows; the other kinds overwrite it below.
            QuestionItem = Answer = System.Web.HttpContext.Current.Server.HtmlEncode(dr["Answer"].ToString());
            StringBuilder sb = new StringBuilder();
            switch (dr["QuestionKind"].ToString())
            {
                case "1"://单选题
                case "2"://多选题
                case "3"://判断题
                    // Looks up this question's options in the preloaded option table.
                    DataRow[] drItem = dtItem.Select(" QuestionID=" + dr["QuestionID"].ToString());
                    // With options the item becomes an array. Without them, the encoded answer
                    // text itself is the item.
                    sb.Append(drItem.Length > 0 ? "[" : QuestionItem);
                    // Clears Answer so the correct options can be collected into it; with no
                    // options the encoded text stays.
                    Answer = (drItem.Length > 0 ? "" : Answer);
                    if (config.QuestionItemRandom)
                    {
                        // The shuffled path sets Answer itself through its out parameter,
                        // replacing the value set above.
                        sb.Append(GetRoundQuestionItem(dr, drItem, out Answer));
                    }
                    else
                    {
                        for (int i = 0; i < drItem.Length; i++)
                        {
                            // Each option is written with a trailing comma, which the last-comma
                            // trim below relies on.
                            sb.Append("{ID:" + drItem[i]["ID"].ToString() + ",QuestionContent:\"" + PublicFunction.ToHtml(drItem[i]["QuestionContent"].ToString().Replace("\"", "\\\"")) + "\"},");
                            if (drItem[i]["IsAnswer"].ToString().Equals("1"))
                            {
                                if (dr["QuestionKind"].ToString().Equals("3"))
                                {
                                    Answer += PublicFunction.ToHtml(drItem[i]["QuestionContent"].ToString().Replace("\"", "\\\""));
                               }
                                else
                                {
                                    // In stored order the label index is the option's row
                                    // position. Correct options at positions 0 and 2 give
                                    // Question.Answer[0], then Question.Answer[2], each followed
                                    // by "、".
                                    Answer += Question.Answer[i] + "、";
                                    
                                }
                            }
                        }
                    }
                    // For kinds other than 3, drops the final separator, so "X、Y、" becomes "X、Y".
                    // Kind 3 keeps the option text whole.
                    Answer = (!dr["QuestionKind"].ToString().Equals("3") && Answer.Length>0) ? Answer.Substring(0, Answer.Length - 1) : Answer;
                    // Swaps the trailing comma for "]", giving "[{ID:…,QuestionContent:"…"},{…}]".
                    QuestionItem = (drItem.Length > 0) ? (sb.ToString().Substring(0, sb.ToString().Length - 1) + "]") : QuestionItem;
                    break;
                case "4"://问答题
                    // This kind uses the raw Answer column without HtmlEncode; GetQuestionJson
                    // later passes it through ToHtml. The item is written as null.
                    Answer = dr["Answer"].ToString();
                    QuestionItem = "null";
                    break;
                default:
                    Answer = dr["Answer"].ToString();
                    QuestionItem = "null";
                    break;
            }
        }

        /// <summary>
        ///  删除题型设置
        /// </summary>
        /// <returns></returns>
        public ReturnCode QuestionMethodDel(string ID)
        {
            // Every character except digits and commas is removed before the list goes into IN(),
            // so "12, 15" deletes rows 12 and 15.
            string sqlCommand =
@" Delete Exam_TestPaperQuestionMethod  Where ID IN(" + Regex.Replace(ID ?? "", @"[^0-9,]", "") + @") 
";
            return DataSource.Execute(sqlCommand, null);
        }

        /// <summary>
        ///  新增题型设置
        /// </summary>
        /// <returns></returns>
        public ReturnCode QuestionMethodAdd(Hashtable ht)
        {
            // Writes one method row. Each value is quoted text with single quotes doubled, and an
            // empty QuestionTypeID becomes '0'. All six keys must be in ht, because a missing key
            // makes ToString throw. MethodIndex is not in the column list, so the row gets the
            // column's default, and QueryMethodRow treats NULL indexes as its distinct group.
            ReturnCode rc = new ReturnCode();
            string sqlCommand =
@"Begin Transaction 
Insert Into Exam_TestPaperQuestionMethod
(TestPaperID,QuestionTypeID,KnowledgePoints,DifficultyLevel,QuestionKind,QuestionCount)values("
 + "'" + ht["TestPaperID"].ToString().Replace("'", "''") + "','" + (ht["QuestionTypeID"].ToString().Equals("") ? "0" : ht["QuestionTypeID"].ToString().Replace("'", "''")) +
 "','" + ht["KnowledgePoints"].ToString().Replace("'", "''") + "','" + ht["DifficultyLevel"].ToString().Replace("'", "''") + "','" + ht["QuestionKind"].ToString().Replace("'", "''")
 + "','" + ht["QuestionCount"].ToString().Replace("'", "''") + @"' )
";
            sqlCommand += @"Commit Transaction";
            rc = DataSource.Execute(sqlCommand, null);
            return rc;
        }

        /// <summary>
        /// 新增试卷信息
        /// </summary>
        /// <param name="ht">基本资料</param>
        /// <param name="htItem">题型设置</param>
        /// <param name="Method">题型设置</param>
        /// <returns></returns>
        public string Add(Hashtable ht , Hashtable htItem,string Method)
        {
            // Builds one batch, sent at the end in a single Query call: insert the paper, capture
            // its new ID, insert kind scores and method rows, write the related-user rows,
            // optionally queue messages, run the content procedure, store TotalQuestion and select
            // the totals. The result is "TotalQuestion#QuestionCount", or "0#0" when no row comes
            // back.
            StringBuilder sqlAttribute = new StringBuilder();
            StringBuilder sqlValue = new StringBuilder();
            StringBuilder sqlCommand = new StringBuilder();
            sqlCommand.Append(
@"Begin Transaction 
Insert Into Exam_TestPaper
(");

            // Hashtable.Add throws if ht already holds CreateUserID. The key also ensures the
            // column list below is never empty.
            ht.Add("CreateUserID", SystemUsers.UserID);
            string Admin = string.Empty;
            // The submitted CheckUserID is a comma-separated list of user IDs, kept in Admin for
            // the related-user rows. The paper's own column is set to the current user.
            if (ht["CheckUserID"] != null)
            {
                Admin = ht["CheckUserID"].ToString();
                ht["CheckUserID"] = SystemUsers.UserID;
            }

            // Each ht entry becomes one column. Names and values come from the same pass, so they
            // line up whatever order Hashtable enumerates in. An empty value is stored as NULL.
            IDictionaryEnumerator de = ht.GetEnumerator();
            while (de.MoveNext())
            {
                sqlAttribute.Append("[" + PublicFuction.CStrToSqlStr(de.Key.ToString()) + "],");

                if (!de.Value.ToString().Equals(""))
                {
                    sqlValue.Append("'" + PublicFuction.CStrToSqlStr(de.Value.ToString()) + "',");
                }
                else
                {
                    sqlValue.Append(@"NULL,");
                }
            }
            if (!sqlAttribute.ToString().Equals(""))
            {
                sqlCommand.Append(sqlAttribute.ToString().Substring(0, sqlAttribute.ToString().Length - 1) + @"
)Values(
" + sqlValue.ToString().Substring(0, sqlValue.ToString().Length - 1) + @")
");
            }
            // SCOPE_IDENTITY returns the last identity generated in this batch's scope. It is read
            // right after the paper insert, before any other insert could generate a newer
            // identity.
            sqlCommand.Append(@"Declare @TestPaperID bigint,@UserID bigint 
Select  @TestPaperID=SCOPE_IDENTITY(),@UserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() + @" 
");

            int i = 0;
            // htItem holds Score0/QuestionKind0/OrderID0, Score1/…, and the loop stops at the
            // first missing Score{i}, so entries must be numbered from 0 without gaps. OrderID is
            // spliced unquoted.
            while (htItem["Score" + i.ToString()] != null)
            {

                sqlCommand.Append(@"Insert Into Exam_TestPaperQuestionKind(TestPaperID,QuestionKind,Score,OrderID)values
(@TestPaperID,'" + PublicFuction.CStrToSqlStr(htItem["QuestionKind" + i.ToString()].ToString()) + @"','" + PublicFuction.CStrToSqlStr(htItem["Score" + i.ToString()].ToString()) + @"',"
                             + PublicFuction.CStrToSqlStr(htItem["OrderID" + i.ToString()].ToString()) + @")
");
                i++;
            }
            // Method is split on PublicFunction.ars and each non-empty piece is parsed into keys.
            // Empty MethodIndex and QuestionTypeID values become '0'. Any missing key among the
            // six makes ToString throw.
            string[] MethodAr = Method.Split(PublicFunction.ars);
            int k = 0, l = MethodAr.Length;
            for (; k < l; )
            {
                if (!string.IsNullOrEmpty(MethodAr[k]))
                {
                    Hashtable htMethod = PublicFunction.Str2HashTable(MethodAr[k]);
                    sqlCommand.Append(@"Insert Into Exam_TestPaperQuestionMethod(TestPaperID,MethodIndex,QuestionTypeID,KnowledgePoints,DifficultyLevel,QuestionKind,QuestionCount)values
(@TestPaperID,'" + (htMethod["MethodIndex"].ToString().Equals("") ? "0" : PublicFuction.CStrToSqlStr(htMethod["MethodIndex"].ToString())) + @"','"
+ (htMethod["QuestionTypeID"].ToString().Equals("") ? "0" : PublicFuction.CStrToSqlStr(htMethod["QuestionTypeID"].ToString())) + @"','"
+ PublicFuction.CStrToSqlStr(htMethod["KnowledgePoints"].ToString()) + @"','"
+ PublicFuction.CStrToSqlStr(htMethod["DifficultyLevel"].ToString()) + @"','"
+ PublicFuction.CStrToSqlStr(htMethod["QuestionKind"].ToString()) + @"','"
+ PublicFuction.CStrToSqlStr(htMethod["QuestionCount"].ToString()) + @"')
");
                }
                k++;
            }

            // @MaxRID is the current maximum RID plus one, or 1 on an empty table. It is computed
            // once, so every related-user row inserted by this batch shares it. The LIKE pattern
            // matches all three TableName values written below.
            sqlCommand.Append(@"Declare @MaxRID bigint 
Select @MaxRID=Max(RID)+1 From Office_RelateUser 
Delete Office_RelateUser Where RelateID=@TestPaperID And TableName like 'Exam_TestPaper%' 
Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID,CreateUserID) 
Select IsNull(@MaxRID,1),'Exam_TestPaper',@TestPaperID,1,A.UserID," + SystemUsers.UserID + @" 
 From System_Users A WITH(NOLOCK) Where Exists(Select 1 From dbo.f_splitstr('" + Admin.Replace("'", "''") + @"',',') F Where F.F1=A.UserID )
");
            // htItem must contain AchievementUserID and ReportUserID, or ToString throws before
            // the batch is sent.
            sqlCommand.Append(@"
Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID,CreateUserID) 
Select IsNull(@MaxRID,1),'Exam_TestPaper_Performance',@TestPaperID,1,A.UserID," + SystemUsers.UserID + @" From System_Users A 
Where Exists(Select 1 From dbo.f_splitstr('" + htItem["AchievementUserID"].ToString().Replace("'", "''") + @"',',') F Where F.F1=A.UserID) 
");
            // These report rows are what QueryTestPapers later joins on for the logged-in user.
            sqlCommand.Append(@"Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID,CreateUserID) 
Select IsNull(@MaxRID,1),'Exam_TestPaper_Report',@TestPaperID,1,A.UserID," + SystemUsers.UserID + @"  From System_Users A 
WITH(NOLOCK) Where Exists(Select 1 From dbo.f_splitstr('" + htItem["ReportUserID"].ToString().Replace("'", "''") + @"',',') F Where F.F1=A.UserID) 
");
            // Testee must be present in ht. For "0" or "2", a message row is queued for every user
            // with UserStatus 1 and a non-blank Account, with the new paper ID as WorkID.
            if (ht["Testee"].ToString().Equals("0") || ht["Testee"].ToString().Equals("2"))
            {//指定员工
                sqlCommand.Append(@" Insert Into System_TimeMessage(ToUserID,SendUserID,Content,Location,TypeID,WorkID,SendDateTime,WakeDateTime,BusinessDateTime,Remark)
Select UserID,@UserID,'试卷(" + PublicFuction.CStrToSqlStr(ht["TestPaperName"].ToString()) + @")需要您参加考试',
'javascript:top.ProcessThirdMenu(''10053705|我的试卷|../OfficeManagement/ExamManager/MyTestPaperIndex.aspx'');',
104032,@TestPaperID,GetDate(),GetDate(),GetDate(),'新增试卷' From System_Users WITH(NOLOCK) Where UserStatus=1 And IsNull(Account,'')<>'' 
");
            }
            // The procedure fills the paper's content from the method rows just inserted.
            // @QuestionCount then sums the requested counts, and @TotalQuestion counts what set 1
            // actually received. Methods asking for 10 and 5 questions with 12 placed give
            // "12#15".
            sqlCommand.Append("Exec HumanResource_Exam_TestPaperContent @UserID=@UserID ,@TestPaperID=@TestPaperID,@TempDepartmentID=" + System.Web.HttpContext.Current.Session["DepartmentID"] +
@"  
 Declare @QuestionCount bigint,@TotalQuestion bigint
Select  @QuestionCount=Sum(IsNull(QuestionCount,0)) From Exam_TestPaperQuestionMethod WITH(NOLOCK) Where  TestPaperID=@TestPaperID 
Select  @TotalQuestion=Count(*) From Exam_TestPaperContent Where  TestPaperID=@TestPaperID And PaperCountID=1 
");

            sqlCommand.Append(@"Update Exam_TestPaper Set TotalQuestion=@TotalQuestion  Where ID=@TestPaperID 
 Select @TotalQuestion As TotalQuestion,@QuestionCount As QuestionCount 
Commit Transaction");
            DataTable dt = new DataTable();
            // The batch runs through Query so that the final Select fills dt.
            DataSource.Query(sqlCommand.ToString(), null, dt);
            if (dt.Rows.Count > 0)
            {
                // First column is TotalQuestion, second is QuestionCount.
                return   dt.Rows[0][0].ToString()+ "#" + dt.Rows[0][1].ToString();
            }
            else
                return "0#0";
        }

        /// <summary>
        /// 保存试卷基本资料
        /// </summary>
        /// <param name="ht">试卷参数</param>
        /// <param name="ID">试卷ID</param>
        /// <returns></returns>
        public ReturnCode Edit(Hashtable ht,Int64 ID)
        {
            // Hashtable.Add throws if ht already has UpdateUserID or UpdateTime. UpdateTime is
            // DateTime.Now in the server's culture text format.
            ht.Add("UpdateUserID", System.Web.HttpContext.Current.Session["UserID"].ToString());
            ht.Add("UpdateTime", System.DateTime.Now.ToString());

            string Admin = string.Empty;
            // Same CheckUserID handling as Add: the list goes to Admin and the column gets the
            // current user.
            if (ht["CheckUserID"] != null)
            {
                Admin = ht["CheckUserID"].ToString();
                ht["CheckUserID"] = SystemUsers.UserID;
            }

            StringBuilder sqlAttribute = new StringBuilder();
            StringBuilder sqlCommand = new StringBuilder();
            sqlCommand.Append(@"Begin Transaction 
Declare @TestPaperID bigint
Select @TestPaperID="+ ID.ToString() +@" 
Update Exam_TestPaper Set ");

            // Column names are spliced inside brackets as they stand. Values that are empty after
            // trimming become Null, so an all-space value is stored as NULL.
            IDictionaryEnumerator de = ht.GetEnumerator();
            while (de.MoveNext())
            {
                sqlAttribute.Append("\n [" + de.Key.ToString() + "]=");
                if (!de.Value.ToString().Trim().Equals(""))
                {
                    sqlAttribute.Append("'" + de.Value.ToString().Replace("'", "''") + "',");
                }
                else
                {
                    sqlAttribute.Append("Null,");
                }
            }
            // UpdateUserID is always present, so the SET list is never empty here.
            if (!sqlAttribute.ToString().Equals(""))
            {
                sqlCommand.Append(sqlAttribute.ToString().Substring(0, sqlAttribute.ToString().Length - 1) + @" 
 Where ID=@TestPaperID 
");
            }

            // Only rows with TableName exactly 'Exam_TestPaper' are replaced, so the performance
            // and report user rows of this paper stay as they were.
            sqlCommand.Append(@"Declare @MaxRID bigint 
Select @MaxRID=Max(RID)+1 From Office_RelateUser 
Delete Office_RelateUser Where RelateID=@TestPaperID And TableName='Exam_TestPaper' 
Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID,CreateUserID) 
Select IsNull(@MaxRID,1),'Exam_TestPaper',@TestPaperID,1,A.UserID," + SystemUsers.UserID + @" 
 From System_Users A  WITH(NOLOCK) Where Exists(Select 1 From dbo.f_splitstr('" + Admin.Replace("'", "''") + @"',',') F Where F.F1=A.UserID) 
");

            sqlCommand.Append(" Commit Transaction");
            ReturnCode rc = DataSource.Execute(sqlCommand.ToString(), null);
            // The log entry is written whatever rc holds, and includes the paper name when ht
            // contains TestPaperName.
            new SystemOperationLog().add("新增试卷" + (ht["TestPaperName"] != null ? ht["TestPaperName"].ToString() : string.Empty)  );
            return rc;
        }


        /// <summary>
        /// 保存试卷
        /// </summary>
        /// <param name="ht">试卷参数</param>
        /// <param name="htItem">题型设置</param>
        /// <param name="Method">题型设置</param>
        /// <param name="ID"></param>
        /// <returns></returns>
        public string Edit(Hashtable ht, Hashtable htItem, string Method,Int64 ID)
        {
            // Same flow as Add, but for an existing paper. The paper row update and the
            // related-user rows are always rewritten. Kind scores, methods, content regeneration,
            // totals and the result Select run only inside the guarded block that starts after the
            // report users.
            ht.Add("UpdateUserID", System.Web.HttpContext.Current.Session["UserID"].ToString());
            ht.Add("UpdateTime", System.DateTime.Now.ToString());

            string Admin = string.Empty;
            if (ht["CheckUserID"] != null)
            {
                Admin = ht["CheckUserID"].ToString();
                ht["CheckUserID"] = SystemUsers.UserID;
            }
            StringBuilder sqlAttribute = new StringBuilder();
            StringBuilder sqlCommand = new StringBuilder();
            sqlCommand.Append(
@"Begin Transaction 
Update Exam_TestPaper Set ");

            IDictionaryEnumerator de = ht.GetEnumerator();
            while (de.MoveNext())
            {
                sqlAttribute.Append("\n [" + de.Key.ToString() + "]=");
                if (!de.Value.ToString().Trim().Equals(""))
                {
                    sqlAttribute.Append("'" + de.Value.ToString().Replace("'", "''") + "',");
                }
                else
                {
                    sqlAttribute.Append("Null,");
                }
            }
            if (!sqlAttribute.ToString().Equals(""))
            {
                sqlCommand.Append(sqlAttribute.ToString().Substring(0, sqlAttribute.ToString().Length - 1) + @" 
 Where ID=" + ID + @" 
");
            }
            // @TestPaperName is filled later by the "@TestPaperName=TestPaperName" assignment
            // inside the final Update.
            sqlCommand.Append("Declare @TestPaperID bigint,@UserID bigint,@TestPaperName nvarchar(200) \nSelect  @TestPaperID=" + ID + ",@UserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() + @" 
");
            // Unlike the basic-info Edit, the LIKE pattern clears admin, performance and report
            // rows alike before all three are inserted again.
            sqlCommand.Append(@"Declare @MaxRID bigint 
Select @MaxRID=Max(RID)+1 From Office_RelateUser 
Delete Office_RelateUser Where RelateID=@TestPaperID And TableName like 'Exam_TestPaper%' 
Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID,CreateUserID) 
Select IsNull(@MaxRID,1),'Exam_TestPaper',@TestPaperID,1,A.UserID," + SystemUsers.UserID + @" 
 From System_Users A WITH(NOLOCK) Where Exists(Select 1 From dbo.f_splitstr('" + Admin.Replace("'", "''") + @"',',') F Where F.F1=A.UserID) 
");
            sqlCommand.Append(@"
Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID,CreateUserID) 
Select IsNull(@MaxRID,1),'Exam_TestPaper_Performance',@TestPaperID,1,A.UserID," + SystemUsers.UserID + @" From System_Users A  WITH(NOLOCK) Where Exists(Select 1 From dbo.f_splitstr('" + htItem["AchievementUserID"].ToString().Replace("'", "''") + @"',',') F Where F.F1=A.UserID) 
");
            sqlCommand.Append(@"
Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID,CreateUserID) 
Select IsNull(@MaxRID,1),'Exam_TestPaper_Report',@TestPaperID,1,A.UserID," + SystemUsers.UserID + @" From System_Users A WITH(NOLOCK) Where Exists(Select 1 From dbo.f_splitstr('" + htItem["ReportUserID"].ToString().Replace("'", "''") + @"',',') F Where F.F1=A.UserID) 
");
            //如果已经考试不能修改试题
sqlCommand.Append(" IF Not Exists(Select top 1 ID From Exam_UserTestPaper WITH(NOLOCK) Where TestPaperID=@TestPaperID And TestStatus>2  )\n Begin \n Delete Exam_TestPaperQuestionKind Where TestPaperID=@TestPaperID \n");
            int i = 0;
            while (htItem["Score" + i.ToString()] != null)
            {
                sqlCommand.Append(@"Insert Into Exam_TestPaperQuestionKind(TestPaperID,QuestionKind,Score,OrderID)values
(@TestPaperID,'" + PublicFuction.CStrToSqlStr(htItem["QuestionKind" + i.ToString()].ToString()) + @"','" + PublicFuction.CStrToSqlStr(htItem["Score" + i.ToString()].ToString()) + @"',"
                             + PublicFuction.CStrToSqlStr(htItem["OrderID" + i.ToString()].ToString()) + @")
");
                i++;
            }
            // Method rows are deleted and rebuilt from Method; the procedure call below
            // regenerates content from them.
            sqlCommand.Append(@" Delete Exam_TestPaperQuestionMethod Where TestPaperID=@TestPaperID 
");
            string[] MethodAr = Method.Split(PublicFunction.ars);
            int k = 0, l = MethodAr.Length;
            for (; k < l; )
            {
                if (!string.IsNullOrEmpty(MethodAr[k]))
                {
                    Hashtable htMethod = PublicFunction.Str2HashTable(MethodAr[k]);
                    sqlCommand.Append(@"Insert Into Exam_TestPaperQuestionMethod(TestPaperID,MethodIndex,QuestionTypeID,KnowledgePoints,DifficultyLevel,QuestionKind,QuestionCount)values
(@TestPaperID,'" + (htMethod["MethodIndex"].ToString().Equals("") ? "0" : PublicFuction.CStrToSqlStr(htMethod["MethodIndex"].ToString())) + @"','"
+ (htMethod["QuestionTypeID"].ToString().Equals("") ? "0" : PublicFuction.CStrToSqlStr(htMethod["QuestionTypeID"].ToString())) + @"','"
+ PublicFuction.CStrToSqlStr(htMethod["KnowledgePoints"].ToString()) + @"','"
+ PublicFuction.CStrToSqlStr(htMethod["DifficultyLevel"].ToString()) + @"','"
+ PublicFuction.CStrToSqlStr(htMethod["QuestionKind"].ToString()) + @"','"
+ PublicFuction.CStrToSqlStr(htMethod["QuestionCount"].ToString()) + @"')
");
                }
                k++;
            }
            // Runs inside the guarded block, so content is regenerated only when no user paper for
            // it has TestStatus above 2.
            sqlCommand.Append("Exec HumanResource_Exam_TestPaperContent @UserID=@UserID ,@TestPaperID=@TestPaperID,@TempDepartmentID=" + System.Web.HttpContext.Current.Session["DepartmentID"] +
@"  
 Declare @QuestionCount bigint,@TotalQuestion bigint
Select  @QuestionCount=Sum(IsNull(QuestionCount,0)) From Exam_TestPaperQuestionMethod WITH(NOLOCK) Where  TestPaperID=@TestPaperID 
Select  @TotalQuestion=Count(*) From Exam_TestPaperContent WITH(NOLOCK) Where  TestPaperID=@TestPaperID And PaperCountID=1 
");

            // The Update stores the new total and reads the paper name into @TestPaperName in the
            // same statement.
            sqlCommand.Append(@"Update Exam_TestPaper Set TotalQuestion=@TotalQuestion,@TestPaperName=TestPaperName  Where ID=@TestPaperID 
 Select @TotalQuestion As TotalQuestion,@QuestionCount As QuestionCount,@TestPaperName TestPaperName  
 End 
Commit Transaction");
            DataTable dt = new DataTable();
            DataSource.Query(sqlCommand.ToString(), null, dt);
            // A result row exists only when the guarded block ran. Otherwise the method logs the
            // ID and returns "0#0".
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                // Column 2 is the paper name captured by the final Update.
                new SystemOperationLog().add("修改试卷" + dr[2].ToString());
                return dr[0].ToString() + "#" + dr[1].ToString();
            }
            else
            {
                new SystemOperationLog().add("修改试卷" + ID.ToString());
                return "0#0";
            }
        }

      
        /// <summary>
        /// 申请参加考试
        /// </summary>
        /// <param name="TestPaperID">试卷ID</param>
        /// <param name="PaperCountID">套数D</param>
        /// <param name="TestCount">试卷考试次数</param>
        /// <returns></returns>
        public ReturnCode App(Int64 TestPaperID, Int64 PaperCountID, Int64 TestCount)
        {
            ReturnCode rc = new ReturnCode();
            // Session["UserID"] must be set, or ToString throws before the batch is built. Nothing
            // is inserted when a row already exists for the same user, paper, set and attempt
            // number, so repeat calls leave one request. A new request gets TestStatus 1 and zero
            // scores.
            string sqlCommand = @"Declare @UserID bigint,@TestPaperID bigint,@PaperCountID bigint,@TestCount bigint 
Select @UserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() + @",@TestPaperID=" + TestPaperID.ToString() + @",@PaperCountID=" + PaperCountID.ToString() + @",@TestCount=" + TestCount.ToString() + @" 
IF Not Exists(Select top 1 ID From Exam_UserTestPaper WITH(NOLOCK)  Where UserID=@UserID And TestPaperID=@TestPaperID And PaperCountID=@PaperCountID And TestCount=@TestCount)
Begin 
  Insert Into Exam_UserTestPaper(UserID,TestPaperID,PaperCountID,TestCount,TestStatus,TotalScore,SubjectiveScore,ObjectiveScore) values 
  (@UserID,@TestPaperID,@PaperCountID,@TestCount,1,0,0,0)
 Insert Into System_TimeMessage(ToUserID,SendUserID,Content,Location,TypeID,WorkID,SendDateTime,WakeDateTime,BusinessDateTime,Remark)
Select A.UserID,@UserID,(Select UserName From System_Users Where UserID=@UserID)+'申请参加('+B.TestPaperName+')考试需要您进行审批',
'javascript:window.open(IPATH+''/OfficeManagement/ExamManager/TestPaperCheckUsers.aspx?ID=" + TestPaperID.ToString() + @"&TestPaperName='+B.TestPaperName+''');',
104032,@TestPaperID,GetDate(),GetDate(),GetDate(),'' From System_Users A  WITH(NOLOCK) Left Join Exam_TestPaper B WITH(NOLOCK)  On B.ID=" + TestPaperID.ToString() + @" Where A.UserID IN( 
 Select UserID From System_RoleUser WITH(NOLOCK)  Where RoleID IN( 
 Select Roles From System_WakeSetup WITH(NOLOCK)  Where WakeType=11 
 ) 
)
 And A.UserStatus=1 And A.Account Is Not Null 
End 
";

            return DataSource.Execute(sqlCommand, null);
        }

        /// <summary>
        /// 判断是否是被考人
        /// </summary>
        /// <param name="TestPaperID"></param>
        /// <returns></returns>
        public bool IsTestee(string TestPaperID) 
        {
            // True only when the paper's Testee column reads "1". A missing paper returns false.
            bool IsTestee = false;

            long ID;
            // TryParse leaves ID at 0 on text that is not a number, and that value is then
            // queried.
            long.TryParse(TestPaperID, out ID);
            DataTable dt = new TestPaper().Query(" AND a.ID = " + ID.ToString());
            if (dt != null && dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["Testee"].ToString().Equals("1"))
                { 
                    IsTestee = true;
                }
            }
            return IsTestee;
        }

        /// <summary>
        /// 主观题人工阅卷试题信息
        /// </summary>
        /// <param name="TestPaperID"></param>
        /// <returns></returns>
        public DataTable GetSubjectivesForImport(string TestPaperID)
        {
            // Returns each distinct question of kinds 4–7 in any set of the paper, with its score.
            // The inner join with Exam_UserTestPaper returns nothing until at least one user paper
            // exists. One question with different scores in different sets appears once per score.
            string sql = @"select distinct q.ID,q.QuestionContent,c.QuestionScore from Exam_UserTestPaper u WITH(NOLOCK) 
 inner join Exam_TestPaperContent c WITH(NOLOCK) on u.TestPaperID = c.TestPaperID
 inner join Exam_Question q  WITH(NOLOCK) on c.QuestionID = q.ID
 where u.TestPaperID='" + TestPaperID.Replace("'", "''") + @"' and q.QuestionKind in(4,5,6,7)
 order by q.ID";
            DataTable dt = new System.Data.DataTable();
            DataSource.Query(sql, null, dt);

            return dt;
        }

        /// <summary>
        /// 通过试卷名取得试卷ID（可能存在多个）
        /// </summary>
        /// <param name="testPaperName"></param>
        /// <returns></returns>
        public string GetTestPaperID(string testPaperName)
        {
            // Substring match with LIKE, so % and _ in the name act as wildcards. The matching IDs
            // come back as "3,8", or an empty string when none match.
            string sql = string.Format(@"SELECT ID FROM Exam_TestPaper WITH(NOLOCK) WHERE TestPaperName LIKE '%{0}%'", testPaperName.Replace("'", "''"));
            DataTable dt = new DataTable();
            string testPaperIDs = string.Empty;

            DataSource.Query(sql, null, dt);
            if (dt.Rows.Count > 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                    testPaperIDs += dt.Rows[i]["ID"].ToString() + ",";
                testPaperIDs = testPaperIDs.TrimEnd(',');
            }

            return testPaperIDs;
        }

        /// <summary>
        /// 复制重考试人员
        /// </summary>
        /// <returns></returns>
        public string Copy(Int64 TestPaperID, Int64 SelectedTestPaperID)
        {
            // Enrols in target paper {1} every distinct user of source paper {0} who is not
            // already in {1}, has UserStatus 1 and IsDifficulty below 3. Each enrolment gets set
            // 1, attempt 1 and TestStatus 2. The planned dates and IsLoadRandom come from the
            // target paper, formatted as "yyyy-mm-dd hh:mi". @@rowcount right after the insert
            // gives the number added.
            string sql = @"Declare @BeginDate varchar(16) 
Declare @EndDate varchar(16) 
Declare @IsLoadRandom int 
Select @BeginDate = CONVERT(varchar(16), ExamBeginDate, 20),@EndDate = CONVERT(varchar(16), ExamEndDate, 20),@IsLoadRandom =IsLoadRandom  from Exam_TestPaper where ID={1} 
Insert Into Exam_UserTestPaper(UserID,TestPaperID,PaperCountID,TestCount,TestStatus,PlanExamBeginDate,PlanExamEndDate,TotalScore,CheckUserID,IsLoadRandom)Select tb.UserID,{1},1,1,2,@BeginDate,@EndDate,0,0,@IsLoadRandom From ( 
Select a.UserID from (Select distinct UserID From Exam_UserTestPaper WITH(NOLOCK) Where TestPaperID={0}) a 
Left Join (Select distinct UserID From Exam_UserTestPaper b WITH(NOLOCK) Where b.TestPaperID={1}) b 
On a.UserID = b.UserID where b.UserID is null 
) tb inner join System_Users u WITH(NOLOCK) On tb.UserID = u.UserID 
Where u.UserStatus=1 And u.IsDifficulty<3 
select @@rowcount";

            DataTable dt = new DataTable();
            // Placeholder order matters: {0} is the source SelectedTestPaperID and {1} is the
            // target TestPaperID.
            ReturnCode rc = DataSource.Query(string.Format(sql, SelectedTestPaperID, TestPaperID), null, dt);
            // The row count is read only when rc.Code is 100. Any other code returns rc.Summary
            // instead.
            if (rc.Code == 100)
                return dt.Rows[0][0].ToString();
            else
                return rc.Summary;
        }
    }
}
