/*
 * Reads and changes the exam assignment rows in Exam_UserTestPaper for the signed-in user, joined
 * to papers, users, departments and parameter values. Each method either builds SQL text and runs
 * it through DataSource.Query, or fills a ParameterList and runs a stored procedure through
 * DataSource.RunProc. Almost every method ties its work to SystemUsers.UserID. The listing methods
 * append a caller's condition after "Where 1=1", so callers pass clauses that begin with And.
 * Elapsed time lives in ExamTime, which two paths write: UserExam(long, long, ref long) keeps the
 * larger of the stored and reported seconds, and the log pair resets it to the sum of closed log
 * seconds.
 */
using System;
using System.Collections;
using System.Data;
using System.Text;

using System.Web;
using System.Xml.Xsl;
using System.Web.UI;
using System.Web.UI.WebControls;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace ExamManagerLib
{
    /// <summary>
    /// Most SQL here aliases Exam_UserTestPaper as A or u, and Exam_TestPaper as T or t. The
    /// current user's ID comes from the static SystemUsers.UserID, not from a parameter, so each
    /// result depends on who is signed in.
    /// </summary>
    public class UserTestPaper : BusinessBase
    {
        /// <summary>
        /// Passes "Exam_UserTestPaper" to BusinessBase, the same name as the main table the SQL
        /// below reads.
        /// </summary>
        public UserTestPaper()
            : base("Exam_UserTestPaper")
        {
        }

        #region 考试管理
        /// <summary>
        /// 在线考试查询统计
        /// </summary>
        /// <param name="Conditon"></param>
        /// <returns></returns>
        public DataTable QueryExam(string Conditon)
        {
            // Every join is a Left Join, so an assignment still appears when its paper, user,
            // checker, department or parameter value is missing, with those columns null.
            // validateEndDate is the paper's ExamEndDate, renamed so it does not clash with the
            // assignment's own columns from A.*.
            string sqlText = @" Select A.* ,T.TestPaperName,t.ExamMaxCount,
T.SecretScore,T.QueryAnswer,T.TotalQuestion,T.TotalPaperScore,T.ExamEndDate as validateEndDate,
T.PassScore,T.PaperType,T.PaperDisplayType,
U.UserName ,C.UserName CheckUserName,D.DepartmentName,D.AncestorName,
b.ParamValueName PostName,f.ParamValueName BusinessName 
From Exam_UserTestPaper A  WITH(NOLOCK) 
Left Join Exam_TestPaper T  WITH(NOLOCK) On T.ID=A.TestPaperID 
Left Join System_Users U  WITH(NOLOCK) On A.UserID=U.UserID 
Left Join System_Users C  WITH(NOLOCK) On A.CheckUserID=C.UserID  
Left Join System_Department D  WITH(NOLOCK) On U.DepartmentID=D.DepartmentID  
left join system_paramvalue b  WITH(NOLOCK) on U.post = b.paramvalue and b.paramtypeid = '30'   
left join system_paramvalue f WITH(NOLOCK) on U.Business = f.paramvalue and f.paramtypeid = '10400501'   
Where 1=1 
";
            // A null Conditon leaves only "Where 1=1", which returns every assignment. Any text
            // given is spliced in as it is and must start with And or Or.
            if (Conditon != null)
                sqlText += Conditon;
            // Sorts by department order first, then the newest exam start within each department.
            sqlText += "  Order by D.OrderStr ,A.ExamBeginDate Desc ";
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            return Dt;
        }
        /// <summary>
        /// Builds one string from all saved answers. For each row the proc returns, it appends ID,
        /// then ∝, then TesterAnswer, then §. For example, rows (5, "A") and (6, "B") give
        /// "5∝A§6∝B§". An empty result gives an empty string. The caller must split on § and then
        /// on ∝.
        /// </summary>
        public string GetTempAnswer(Hashtable ht)
        {
            ParameterList Pl = PublicFunction.Hashtable2Pl(ht);
            // @UserID is always added after the hashtable's parameters, so the current user is
            // always sent whatever ht holds.
            Pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable Dt = new DataTable();
            DataSource.RunProc("HumanResource_Exam_GetTempAnswer", Pl, Dt);
            StringBuilder sb = new StringBuilder();
            for (int i = 0, count = Dt.Rows.Count; i < count; i++)
            {
                sb.Append(Dt.Rows[i]["ID"].ToString() + "∝" + Dt.Rows[i]["TesterAnswer"].ToString() + "§");
            }
            return sb.ToString();
        }
        /// <summary>
        /// 我的考试
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public DataTable MyExam(Hashtable ht)
        {
            // Adds the current user only when the caller gave no @UserID. This changes the
            // caller's Hashtable in place.
            if (ht["@UserID"] == null)
                ht.Add("@UserID", COSystemLib.Ado.SystemUsers.UserID);
            ParameterList Pl = PublicFunction.Hashtable2Pl(ht);
            DataTable Dt = new DataTable();
            DataSource.RunProc("Exam_TestPaper_MyTest", Pl, Dt);
            return Dt;
        }

        /// <summary>
        /// 考试规则
        /// </summary>
        /// <param name="Conditon"></param>
        /// <returns></returns>
        public DataTable UserExam(string Conditon)
        {
            // The Left Join puts the current user's assignment beside every paper, but only
            // assignments with TestStatus 2 or 3. A paper with no such assignment still returns
            // one row, with UID and the other B columns null.
            string sqlText = " Select A.*,B.ID As UID,B.TestStatus,B.ExamBeginDate As TestBeginTime,B.PlanExamBeginDate,B.PlanExamEndDate,B.ExamTime UserExamTime \r\n"+
 " From Exam_TestPaper A WITH(NOLOCK) \r\n" +
 " Left Join Exam_UserTestPaper B WITH(NOLOCK) ON A.ID=B.TestPaperID And B.UserID=" + COSystemLib.Ado.SystemUsers.UserID + " And B.TestStatus IN(2,3)   \r\n" +
 " Where 1=1 \r\n";
            if (Conditon != null)
                sqlText += Conditon;
            // Scheduled assignments sort by planned start. Rows with no assignment have a null
            // PlanExamBeginDate, and SQL Server puts nulls first in ascending order.
            sqlText += "  Order by B.PlanExamBeginDate,A.OrderID,A.ID ";
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            return Dt;
        }
        /// <summary>
        /// 考试规则
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public DataTable UserExam(long ID)
        {
            // Returns a row only when the assignment ID belongs to the current user and its
            // TestStatus is 2 or 3. In any other case, including another user's ID, the table is
            // empty.
            string sqlText = "  Select A.* ,T.TestPaperName,T.SecretScore,T.QueryAnswer,T.TotalQuestion,T.TotalPaperScore,T.PassScore,T.PaperType,T.PaperDisplayType,T.Remark TestPaperRule\r\n"
            + " From Exam_UserTestPaper A WITH(NOLOCK) \r\n"
            + " Left Join Exam_TestPaper T WITH(NOLOCK) On T.ID=A.TestPaperID \r\n"
            + " Where A.ID=" + ID + " And A.TestStatus IN(2,3) And A.UserID=" + COSystemLib.Ado.SystemUsers.UserID;
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            return Dt;
        }
        /// <summary>
        /// 交卷
        /// </summary>
        /// <param name="TestPaperID"></param>
        /// <param name="CID"></param>
        /// <returns></returns>
        public ReturnCode ExamBack(long TestPaperID, string CID)
        {            
            // CID is sent as a varchar of up to 999999 characters, so a long list of IDs fits in
            // one call.
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@TestPaperID", SqlDbType.BigInt, 0, TestPaperID);
            Pl.addParameter("@CID", SqlDbType.VarChar, 999999, CID);
            Pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable Dt = new DataTable();
            ReturnCode Rt = DataSource.RunProc("Exam_UserTestPaper_ExamBack", Pl, Dt);
            // The proc's result table is passed to Data2Code along with Rt, by reference, before
            // Rt is returned.
            PublicFunction.Data2Code(Dt, ref Rt);
            return Rt;
        }
        /// <summary>
        /// 考试浏览
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public DataTable UserExamView(long ID)
        {
            // Returns a row only when the assignment is in TestStatus 4 or 5, belongs to the
            // current user, and its paper has QueryAnswer greater than 0. System_Company is
            // reached through the user's CompanyID.
            string sqlText = "  Select A.* ,T.TestPaperName,T.SecretScore,T.QueryAnswer,T.TotalQuestion,T.TotalPaperScore,T.PassScore,T.PaperType,T.PaperDisplayType,T.ExamEndDate as validateEndDate,B.Account,B.UserName,C.CompanyName\r\n"
            + " From Exam_UserTestPaper A WITH(NOLOCK) \r\n"
            + " Left Join Exam_TestPaper T WITH(NOLOCK) On T.ID=A.TestPaperID \r\n"
            + " Left Join System_Users B WITH(NOLOCK) On B.UserID=A.UserID \r\n"
            + " Left Join System_Company C WITH(NOLOCK) On C.CompanyID=B.CompanyID \r\n"
            +" Where A.ID=" + ID + " And A.TestStatus IN(4,5) And T.QueryAnswer>0 And A.UserID=" + COSystemLib.Ado.SystemUsers.UserID;
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            return Dt;
        }

        //微信端我的考试列表
        public DataTable QueryWX(string Conditon)
        {
            // The first CASE turns TestStatus into a label: 2 not started, 3 in progress, 4
            // marking, 5 completed, anything else other. IsPassName counts as a pass only a status
            // 5 row whose TotalScore is at least PassScore. ExamMinute divides ExamTime by 60 and
            // rounds to two places. The Inner Join to Office_RelateUser keeps only papers that
            // have a relation row for the current user with TableName 'Exam_TestPaper' and TypeID
            // 1.
            string sqlText = @" Select A.* ,
Case When A.TestStatus=2 Then '未开始' When A.TestStatus=3 Then '考试中' When A.TestStatus=4 Then '阅卷中' When  A.TestStatus=5 Then '已完成' Else '其他' End TestStatusName,  
T.TestPaperName,T.SecretScore,T.QueryAnswer,T.TotalQuestion,T.TotalPaperScore,T.PassScore,T.PaperType,T.PaperDisplayType,T.TestPaperTypeID,
Case When A.TestStatus=5 And A.TotalScore>=T.PassScore Then '及格' When A.TestStatus=5 Then '不及格' Else '未完成' End IsPassName, 
U.UserName,U.Account,U.PostTitle,Convert(float,Round(A.ExamTime/60,2)) As ExamMinute, 
 C.UserName CheckUserName,D.DepartmentName,D.AncestorName,b.ParamValueName PostName,f.ParamValueName BusinessName 
 From Exam_UserTestPaper A WITH(NOLOCK) 
 Inner Join Office_RelateUser R WITH(NOLOCK) On R.RelateID=A.TestPaperID And R.TableName='Exam_TestPaper' AND R.CID=" + COSystemLib.Ado.SystemUsers.UserID + @" AND R.TypeID=1 
Left Join Exam_TestPaper T WITH(NOLOCK) On T.ID=A.TestPaperID 
Left Join System_Users U WITH(NOLOCK) On A.UserID=U.UserID 
Left Join System_Users C WITH(NOLOCK) On A.CheckUserID=C.UserID  
Left Join System_Department D WITH(NOLOCK) On U.DepartmentID=D.DepartmentID  
left join system_paramvalue b WITH(NOLOCK) on U.post = b.paramvalue and b.paramtypeid = '30'   
left join system_paramvalue f WITH(NOLOCK) on U.Business = f.paramvalue and f.paramtypeid = '10400501'   
Where 1=1 
";
            if (Conditon != null)
                sqlText += Conditon;
            // Unlike QueryExam, the start date sorts in ascending order here.
            sqlText += "  Order by D.OrderStr ,A.ExamBeginDate ";
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            return Dt;
        }

        //按培训授权查看试题
        public DataTable QueryPaperByPermission(string Conditon, string tableName)
        {
            // Same columns and labels as QueryWX, but the relation table name comes from the
            // tableName argument and there is no TypeID filter. Single quotes in tableName are
            // doubled so the value stays inside its string literal. A null tableName becomes an
            // empty string, which matches only relation rows whose TableName is empty.
            string sqlText =
// 在线考试--授权试题
" Select A.* ,\r\n" +
"Case When A.TestStatus=2 Then '未开始' When A.TestStatus=3 Then '考试中' When A.TestStatus=4 Then '阅卷中' When  A.TestStatus=5 Then '已完成' Else '其他' End TestStatusName,  \r\n" +
"T.TestPaperName,T.SecretScore,T.QueryAnswer,T.TotalQuestion,T.TotalPaperScore,T.PassScore,T.PaperType,T.PaperDisplayType,T.TestPaperTypeID,\r\n" +
"Case When A.TestStatus=5 And A.TotalScore>=T.PassScore Then '及格' When A.TestStatus=5 Then '不及格' Else '未完成' End IsPassName, \r\n" +
"U.UserName,U.Account,U.PostTitle,Convert(float,Round(A.ExamTime/60,2)) As ExamMinute, \r\n" +
" C.UserName CheckUserName,D.DepartmentName,D.AncestorName,b.ParamValueName PostName,f.ParamValueName BusinessName \r\n" +
 " From Exam_UserTestPaper A WITH(NOLOCK) \r\n" +
 " Inner Join Office_RelateUser R WITH(NOLOCK) On R.RelateID=A.TestPaperID And R.TableName='" + (tableName ?? "").Replace("'", "''") + "' AND R.CID=" + COSystemLib.Ado.SystemUsers.UserID + @" 
Left Join Exam_TestPaper T WITH(NOLOCK) On T.ID=A.TestPaperID 
Left Join System_Users U WITH(NOLOCK) On A.UserID=U.UserID 
Left Join System_Users C WITH(NOLOCK) On A.CheckUserID=C.UserID  
Left Join System_Department D WITH(NOLOCK) On U.DepartmentID=D.DepartmentID  
left join system_paramvalue b WITH(NOLOCK) on U.post = b.paramvalue and b.paramtypeid = '30'   
left join system_paramvalue f WITH(NOLOCK) on U.Business = f.paramvalue and f.paramtypeid = '10400501'   
Where 1=1 

";
            if (Conditon != null)
                sqlText += Conditon;
            // Newest exam end date first.
            sqlText += "  Order by A.ExamEndDate desc ";
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            return Dt;
        }
        /// <summary>
        /// 在线考试
        /// </summary>
        /// <param name="Conditon"></param>
        /// <returns></returns>
        public DataTable Query(string Conditon)
        {
            // The FROM part ends without a Where so that a department-rights join can still be
            // added before the filter.
            string sqlText = @" Select A.* ,
T.TestPaperName,T.SecretScore,T.QueryAnswer,T.TotalQuestion,T.TotalPaperScore,T.PassScore,T.PaperType,
T.PaperDisplayType,Convert(float,Round(A.ExamTime/60,2)) As ExamMinute,
                 U.UserName ,C.UserName CheckUserName,D.DepartmentName,D.AncestorName,b.ParamValueName PostName,f.ParamValueName BusinessName
                  From Exam_UserTestPaper A WITH(NOLOCK) 
                  Left Join Exam_TestPaper T WITH(NOLOCK) On T.ID=A.TestPaperID 
                Left Join System_Users U WITH(NOLOCK) On A.UserID=U.UserID
                Left Join System_Users C WITH(NOLOCK) On A.CheckUserID=C.UserID  
                Left Join System_Department D WITH(NOLOCK) On U.DepartmentID=D.DepartmentID 
                left join system_paramvalue b WITH(NOLOCK) on U.post = b.paramvalue and b.paramtypeid = '30'  
                left join system_paramvalue f WITH(NOLOCK) on U.Business = f.paramvalue and f.paramtypeid = '10400501'  ";
            // When the session holds a non-blank ManageDepartmentsID, an Inner Join on
            // System_UserDepartmentRight limits rows to departments the current user has rights
            // to. This join must come before the Where text added next, or the SQL would not
            // parse. When the value is absent or blank, all departments are returned.
            if (System.Web.HttpContext.Current.Session["ManageDepartmentsID"] != null && System.Web.HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim().Length > 0)
                sqlText += " Inner Join System_UserDepartmentRight DR ON DR.UserID=" + COSystemLib.Ado.SystemUsers.UserID + " And D.DepartmentID=DR.DepartmentID ";
            sqlText += " Where 1=1 \r\n";
            if (Conditon != null)
                sqlText += Conditon;
            sqlText += "  Order by D.OrderStr ,A.ExamBeginDate ";
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            return Dt;
        }
        /// <summary>
        /// 试试查看
        /// </summary>
        /// <param name="ht">参数</param>
        /// <returns></returns>
        public DataTable LookOver(Hashtable ht)
        {
            // Defaults @UserID to the current user, in the caller's hashtable, in the same way as
            // MyExam.
            if (ht["@UserID"] == null)
                ht.Add("@UserID", COSystemLib.Ado.SystemUsers.UserID);
            ParameterList Pl = PublicFunction.Hashtable2Pl(ht);
            DataSet ds = new DataSet();
            // The proc fills a DataSet, not a single table, because GetUserLookOver may read up to
            // three result tables from it.
            DataSource.RunProc("HR_EXAM_TestPaperUserAnswer", Pl, ds);
            return GetUserLookOver(ds);


        }
        /// <summary>
        /// 完成考试核查
        /// </summary>
        /// <param name="ht">参数</param>
        /// <returns></returns>
        public DataTable CheckFinish(Hashtable ht)
        {
            // Same defaulting of @UserID as MyExam and LookOver.
            if (ht["@UserID"] == null)
                ht.Add("@UserID", COSystemLib.Ado.SystemUsers.UserID);
            ParameterList Pl = PublicFunction.Hashtable2Pl(ht);
            DataTable Dt = new DataTable();
            DataSource.RunProc("Exam_TestPaper_CheckFinish_Query", Pl, Dt);
            return Dt;
        }
        /// <summary>
        /// 试试查看
        /// </summary>
        /// <param name="ds">参数</param>
        /// <returns></returns>
        public DataTable GetUserLookOver(DataSet ds)
        {
            // Table 0 holds one row per examinee. When more tables are present, table 1 holds the
            // paper's questions and table 2 holds every examinee's answers, matched by
            // TestPaperContentID and UserTestPaperID.
            DataTable Dt = ds.Tables[0];
            DataTable PaperContent = null;
            DataTable UserAnswer = null;
            if (ds.Tables.Count > 1)
            {
                PaperContent = ds.Tables[1];
                UserAnswer = ds.Tables[2];
            }

            // Builds a pivot of examinees against answers. The fixed columns come first, in the
            // order they are added here. When there are question tables, one extra column per
            // question follows them.
            DataTable DtLookOver = new DataTable();
            DtLookOver.Columns.Add(new DataColumn("序号", System.Type.GetType("System.String")));
            DtLookOver.Columns.Add(new DataColumn("部门名称", System.Type.GetType("System.String")));
            DtLookOver.Columns.Add(new DataColumn("姓名", System.Type.GetType("System.String")));
            DtLookOver.Columns.Add(new DataColumn("登录帐号", System.Type.GetType("System.String")));
            // The paper-name column appears only when there are no question tables. That is why
            // the fixed column count changes below.
            if (PaperContent == null)
            {
                DtLookOver.Columns.Add(new DataColumn("试卷名称", System.Type.GetType("System.String")));            
            }
            DtLookOver.Columns.Add(new DataColumn("考试状态", System.Type.GetType("System.String")));
            DtLookOver.Columns.Add(new DataColumn("客观题成绩", System.Type.GetType("System.String")));
            DtLookOver.Columns.Add(new DataColumn("主观题成绩", System.Type.GetType("System.String")));
            DtLookOver.Columns.Add(new DataColumn("总成绩", System.Type.GetType("System.String")));
            // The fixed columns number nine with the paper-name column and eight without it:
            // sequence, department, name, account, paper name (only without questions), status,
            // and three scores. ColCount is the index of the first question column, so question j
            // lands at index ColCount + j. For example, with questions present, question 0 is
            // column 8.
            int ColCount = PaperContent == null ? 9 : 8;
            if (PaperContent != null)
            {
                for (int i = 0, count = PaperContent.Rows.Count; i < count; i++)
                {
                    DataRow DR = PaperContent.Rows[i];
                    // Column names must be unique in a DataTable. When a question's text matches a
                    // column already added, the name takes the 1-based position as a suffix. For
                    // example, a second question with the same text at index 3 becomes "text(4)".
                    DtLookOver.Columns.Add(new DataColumn(DR["QuestionContent"].ToString() + (DtLookOver.Columns.Contains(DR["QuestionContent"].ToString()) ? "(" + (i + 1) + ")" : ""), System.Type.GetType("System.String")));
                }
            }
            for (int i = 0, count = Dt.Rows.Count; i < count; i++)
            {
                // Each examinee gets a 1-based sequence number, so the third row of Dt shows "3".
                DataRow DR = DtLookOver.NewRow();
                DR["序号"] = (i + 1).ToString();
                DR["部门名称"] = Dt.Rows[i]["AncestorName"].ToString();
                DR["姓名"] = Dt.Rows[i]["UserName"].ToString();
                DR["登录帐号"] = Dt.Rows[i]["Account"].ToString();
                DR["考试状态"] = Dt.Rows[i]["TestStatusName"].ToString();
                DR["客观题成绩"] = Dt.Rows[i]["SubjectScore"].ToString();
                DR["主观题成绩"] = Dt.Rows[i]["ObjectScore"].ToString();
                DR["总成绩"] = Dt.Rows[i]["TotalScore"].ToString();
                if (PaperContent != null)
                {
                    for (int j = 0, count1 = PaperContent.Rows.Count; j < count1; j++)
                    {
                        DataRow ContentRow = PaperContent.Rows[j];
                        // Searches all answers for the one that matches both this question's ID
                        // and this examinee's assignment ID. Both values are placed in the filter
                        // as they are, as numbers.
                        DataRow[] FDR = UserAnswer.Select("TestPaperContentID=" + ContentRow["ID"].ToString() + " And UserTestPaperID=" + Dt.Rows[i]["ID"].ToString());
                        if (FDR.Length > 0)
                        {
                            // Only the first match is used when several rows share both IDs.
                            DR[ColCount + j] = FDR[0]["TesterAnswer"].ToString();
                        }
                        else
                        {
                            // A question with no answer row for this examinee shows "不需要作答" (no
                            // answer needed) instead of an empty cell.
                            DR[ColCount + j] = "不需要作答";
                        }
                    }
                }
                else
                {
                    DR["试卷名称"] = Dt.Rows[i]["TestPaperName"].ToString();
                }
                DtLookOver.Rows.Add(DR);
            }
            return DtLookOver;


        }
        /// <summary>
        /// 考试核对
        /// </summary>
        /// <param name="ht">参数</param>
        /// <returns></returns>
        public DataTable QueryCheck(Hashtable ht)
        {
            // Same @UserID defaulting as the other hashtable queries.
            if (ht["@UserID"] == null)
                ht.Add("@UserID", COSystemLib.Ado.SystemUsers.UserID);
            ParameterList Pl = PublicFunction.Hashtable2Pl(ht);
            DataTable Dt = new DataTable();
            DataSource.RunProc("Exam_TestPaper_CheckUser_Query", Pl, Dt);
            return Dt;
        }
        /// <summary>
        /// 考试成绩查询
        /// </summary>
        /// <param name="Conditon"></param>
        /// <returns></returns>
        public DataTable MyQuery(string Conditon)
        {
            // Same join set as QueryExam, but without validateEndDate and ExamMaxCount. The Where
            // is added after the optional rights join.
            string sqlText = @" Select A.* ,T.TestPaperName,T.SecretScore,T.QueryAnswer,T.TotalQuestion,T.TotalPaperScore,T.PassScore,T.PaperType,T.PaperDisplayType,
U.UserName ,C.UserName CheckUserName,D.DepartmentName,D.AncestorName,b.ParamValueName PostName,f.ParamValueName BusinessName 
 From Exam_UserTestPaper A WITH(NOLOCK) 
 Left Join Exam_TestPaper T WITH(NOLOCK) On T.ID=A.TestPaperID 
Left Join System_Users U WITH(NOLOCK) On A.UserID=U.UserID 
Left Join System_Users C WITH(NOLOCK) On A.CheckUserID=C.UserID  
Left Join System_Department D WITH(NOLOCK) On U.DepartmentID=D.DepartmentID  
left join system_paramvalue b WITH(NOLOCK) on U.post = b.paramvalue and b.paramtypeid = '30'   
left join system_paramvalue f WITH(NOLOCK) on U.Business = f.paramvalue and f.paramtypeid = '10400501'   
";
            // Adds the department-rights restriction under the same session test as Query.
            if (System.Web.HttpContext.Current.Session["ManageDepartmentsID"] != null && System.Web.HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim().Length > 0)
                sqlText += " Inner Join System_UserDepartmentRight DR ON DR.UserID=" + COSystemLib.Ado.SystemUsers.UserID + " And D.DepartmentID=DR.DepartmentID ";
            sqlText += " Where 1=1 \r\n";
            if (Conditon != null)
                sqlText += Conditon;
            // Sorts by the assignment's end date, newest first.
            sqlText += "  Order by A.ExamEndDate Desc";
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            return Dt;
        }

        /// <summary>
        /// 删除参加考试的人员
        /// </summary>
        /// <param name="IDS">记录集ID串</param>
        /// <returns></returns>
        public string Del(string IDS)
        {
            ParameterList Pl = new ParameterList();
            // IDS is sent whole as @TID, so several record IDs can be handled in one call, in the
            // format the proc expects.
            Pl.addParameter("@TID", SqlDbType.VarChar, 999999, IDS);
            Pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable Dt = new DataTable();

            ReturnCode Rt = DataSource.RunProc("Exam_TestPaper_DelUserTest", Pl, Dt);
            // Data2Code's result is assigned back to Rt, so the Code checked next reflects both
            // the proc call and its result table.
            Rt = PublicFunction.Data2Code(Dt, ref Rt);
            // A Code above 0 counts as success and is written to the operation log with the IDs.
            // Zero or below returns the summary. Both results use a status, then §, then message,
            // with 100 for success and -100 for failure.
            if (Rt.Code > 0)
            {
                new SystemOperationLog().add("删除考生考试信息:" + IDS);
                return "100§删除成功！";
            }
            else
            {
                return "-100§" + Rt.Summary;
            }
        }

        /// <summary>
        /// 查询可以安排的人员
        /// </summary>
        /// <param name="TestPaperID">试卷ID</param>
        /// <param name="Conditon">查询条件</param>
        /// <returns></returns>
        public DataTable QueryArrangeUsers(string TestPaperID, string Conditon)
        {
            // Lists users who can still be assigned to a paper. The join to g (the SalaryLevel
            // parameter) is used only for sorting.
            string sqlText = @" Select 
A.UserID,
A.WorkDate,
A.UserName,
D.DepartmentName,
D.AncestorName,
b.ParamValueName As PostName,
f.ParamValueName As BusinessName 
 From System_Users A WITH(NOLOCK) 
Left Join System_Department D WITH(NOLOCK) On A.DepartmentID=D.DepartmentID  
left join system_paramvalue b WITH(NOLOCK) on A.post = b.paramvalue and b.paramtypeid = '30'   
left join system_paramvalue f WITH(NOLOCK) on a.Business = f.paramvalue and f.paramtypeid = '10400501' 
left join system_paramvalue g WITH(NOLOCK) on a.SalaryLevel = g.paramvalue and g.paramtypeid = '27' 
";
            // Applies the department-rights join only when the session holds a non-blank
            // ManageDepartmentsID, as Query does.
            if (System.Web.HttpContext.Current.Session["ManageDepartmentsID"] != null && System.Web.HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim().Length > 0)
                sqlText += " Inner Join System_UserDepartmentRight DR ON DR.UserID=" + COSystemLib.Ado.SystemUsers.UserID + " And D.DepartmentID=DR.DepartmentID ";
            // Keeps only users with UserStatus 1, isDifficulty 0, 1 or 2, and a non-empty Account.
            // NOT Exists drops anyone who already has an assignment for this paper, so assigning
            // the same user twice does not come back from this list. @TestPaperID is bound as a
            // parameter here, not spliced into the text.
            sqlText += " Where 1=1 AND A.isDifficulty IN(0,1,2) And A.UserStatus=1 And IsNull(A.Account,'')<>'' AND NOT Exists( SELECT 1 From Exam_UserTestPaper TS Where TS.TestPaperID =@TestPaperID And TS.UserID=A.UserID ) \r\n";
            if (Conditon != null)
                sqlText += Conditon;
            // G in this ORDER BY refers to the alias declared as g; SQL Server matches them
            // because it compares aliases without regard to case under its usual collations.
            sqlText += "  Order by D.OrderStr,b.OrderID,f.OrderID,G.OrderID,A.OrderID,A.WorkDate ";
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@TestPaperID", SqlDbType.VarChar, 50, TestPaperID);
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, Pl, Dt);
            return Dt;
        }

        /// <summary>
        /// 查询可以安排的人员
        /// </summary>
        /// <param name="TestPaperID">试卷ID</param>
        /// <param name="condition">查询条件</param>
        /// <param name="PageSize">分页尺寸</param>
        /// <param name="PageIndex">当前页</param>
        /// <returns></returns>
        public DataTable QueryArrangeUsers(string TestPaperID, string condition, int PageSize, int PageIndex)
        {
            // Unlike the unpaged overload, the rights join here is always an Inner Join, whatever
            // the session holds, so only departments the current user has rights to are listed.
            string fromText = string.Format(@" System_Users A WITH(NOLOCK)
                Left Join System_Department D WITH(NOLOCK) On A.DepartmentID=D.DepartmentID 
                inner join System_UserDepartmentRight DR WITH(NOLOCK) on DR.UserID='{0}' And A.DepartmentID=DR.DepartmentID
                left join system_paramvalue b  WITH(NOLOCK) on A.post = b.paramvalue and b.paramtypeid = '30'   
                left join system_paramvalue f  WITH(NOLOCK) on a.Business = f.paramvalue and f.paramtypeid = '10400501' 
                left join system_paramvalue g  WITH(NOLOCK) on a.SalaryLevel = g.paramvalue and g.paramtypeid = '27' 
                ", COSystemLib.Ado.SystemUsers.UserID);
            string selectText = @" A.UserID,A.WorkDate,A.UserName,D.DepartmentName,D.AncestorName,b.ParamValueName As PostName,f.ParamValueName As BusinessName ";
            string orderText = @" D.OrderStr,b.OrderID,f.OrderID,G.OrderID,A.OrderID,A.WorkDate ";
            // Appends the same eligibility filter as the unpaged overload to the caller's
            // condition. The paper ID is placed in the text with its single quotes doubled, not
            // bound as a parameter.
            condition = condition + " AND A.isDifficulty IN(0,1,2) And A.UserStatus=1 And IsNull(A.Account,'')<>'' AND NOT Exists( SELECT 1 From Exam_UserTestPaper TS Where TS.TestPaperID ='" + (TestPaperID ?? "").Replace("'", "''") + "' And TS.UserID=A.UserID ) ";
            DataTable Dt = new DataTable();
            // Query_Page receives the FROM, SELECT, ORDER BY and WHERE parts separately, with the
            // page size and index. Its result comes back through the out parameter.
            DataSource.Query_Page(fromText, selectText, orderText, condition, PageSize, PageIndex, 1, out Dt);           
            return Dt;
        }
        /// <summary>
        /// 安排考生
        /// </summary>
        /// <param name="CID">考生ID串</param>
        /// <param name="TestPaperID">试卷ID</param>
        /// <returns></returns>
        public string ArrangeUserID(string CID, int TestPaperID, string PlanExamBeginDate, string PlanExamEndDate)
        {
            // The current user is always sent as @UserID after the assignment values, so it cannot
            // come from the caller.
            Hashtable ht = new Hashtable();
            ht.Add("@TestPaperID", TestPaperID);
            ht.Add("@Users", CID);
            ht.Add("@PlanExamBeginDate", PlanExamBeginDate);
            ht.Add("@PlanExamEndDate", PlanExamEndDate);
            ht.Add("@UserID", COSystemLib.Ado.SystemUsers.UserID);
            ParameterList Pl = PublicFunction.Hashtable2Pl(ht);
            ReturnCode Rt = DataSource.RunProc("HumanResource_Exam_TestPaperArrangeUsers", Pl);
            // Writes a log entry only when Code is above 0. The message returned either confirms
            // the assignment or adds the proc's Summary after a newline.
            if (Rt.Code > 0)
            {
                new SystemOperationLog().add("安排考生,试卷ID:[" + TestPaperID.ToString() + "],员工编号为:" + CID);
                return "安排考生成功！";
            }
            else
            {
                return "安排考生失败！\n" + "错误原因：" + Rt.Summary;
            }
        }

        /// <summary>
        /// 安排考生
        /// </summary>
        /// <param name="CID">考生ID串</param>
        /// <param name="TestPaperID">试卷ID</param>
        /// <returns></returns>
        public string ArrangeUserID(string CID,string TID, int TestPaperID, string PlanExamBeginDate, string PlanExamEndDate)
        {
            // Same as the four-argument overload, but also sends TID to the same proc.
            Hashtable ht = new Hashtable();
            ht.Add("@TestPaperID", TestPaperID);
            ht.Add("@Users", CID);
            ht.Add("@TID", TID);
            ht.Add("@PlanExamBeginDate", PlanExamBeginDate);
            ht.Add("@PlanExamEndDate", PlanExamEndDate);
            ht.Add("@UserID", COSystemLib.Ado.SystemUsers.UserID);
            ParameterList Pl = PublicFunction.Hashtable2Pl(ht);
            ReturnCode Rt = DataSource.RunProc("HumanResource_Exam_TestPaperArrangeUsers", Pl);
            if (Rt.Code > 0)
            {
                new SystemOperationLog().add("安排考生,试卷ID:[" + TestPaperID.ToString() + "],员工编号为:" + CID);
                return "安排考生成功！";
            }
            else
            {
                return "安排考生失败！\n" + "错误原因：" + Rt.Summary;
            }
        }
        public ReturnCode ArrangeUserID(Hashtable ht)
        {            
            ParameterList Pl = PublicFunction.Hashtable2Pl(ht);
            Pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);                        
            return DataSource.RunProc("HumanResource_Exam_TestPaperArrangeUsers", Pl);            
        }

        /// <summary>
        /// 审核考生报名
        /// </summary>
        /// <param name="IDS">记录集ID串</param>
        /// <returns></returns>
        public string CheckUsers(string IDS)
        {
            ParameterList Pl = new ParameterList();
            // Follows the same pattern as Del: the whole ID string goes in as @TID, and the result
            // is a 100§ or -100§ string.
            Pl.addParameter("@TID", SqlDbType.VarChar, 999999, IDS);
            Pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable Dt = new DataTable();
            ReturnCode Rt = DataSource.RunProc("Exam_TestPaper_CheckUserApp", Pl, Dt);
            // Folds the result table into Rt with Data2Code before testing Code, as Del does.
            Rt = PublicFunction.Data2Code(Dt, ref Rt);
            if (Rt.Code > 0)
            {
                new SystemOperationLog().add("考试报名审核，记录ID为：" + IDS);
                return "100§考试报名审核成功！";
            }
            else
            {
                return "-100§" + Rt.Summary;
            }
        }
        /// <summary>
        /// 开始答题
        /// </summary>
        /// <param name="UserTestPaperID">分配考试记录ID</param>
        /// <returns></returns>
        public DataTable ExamBegin(long UserTestPaperID)
        {
            // Passes the current user and the assignment ID to the proc, which returns one table
            // the caller uses to start answering.
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            Pl.addParameter("@UserTestPaperID", System.Data.SqlDbType.BigInt, 0, UserTestPaperID);
            DataTable Dt = new DataTable();
            DataSource.RunProc("Exam_TestPaper_ExamBegin", Pl, Dt);
            // Clears the parameter list once the call has returned. The table already holds its
            // data, so clearing it does not affect what is returned.
            Pl.clareParameters();
            return Dt;
        }

        /// <summary>
        /// -1 means the value has not been read yet. The field is static, so one value is shared by
        /// all instances and all requests for as long as the process runs.
        /// </summary>
        private static int _IsMandatoryAssignment = -1;
        public static bool IsMandatoryAssignment
        {
            get
            {
                // Reads parameter 10403203 only on the first access, with "1" passed as the second
                // argument, and converts it to an int. Later reads use the cached number. Only the
                // value 1 counts as true.
                if (_IsMandatoryAssignment < 0)
                {
                    _IsMandatoryAssignment = PublicFuction.CNullToInt(new COSystemLib.Ado.SystemParamValue().getParamValue("10403203", "1"));
                }
                return _IsMandatoryAssignment == 1;
            }
        }

        /// <summary>
        /// 考试中（保存考试时间）
        /// </summary>
        /// <param name="UserTestPaperID">参加考试的ID</param>
        /// <param name="ExamTime">考试用时(秒)</param>
        /// <returns></returns>
        public ReturnCode UserExam(long UserTestPaperID, long ExamTime, ref long forceUserId)
        {
            // The UPDATE lets ExamTime only grow. For example, with 300 stored, a report of 250
            // keeps 300 and a report of 360 stores 360. A null stored value counts as 0. WHERE
            // includes UserID, so another user's assignment is not changed. The SELECT that
            // follows reads ForceUserId and the paper's ExamEndDate for the same assignment,
            // without a user filter.
            string sqlText = @"Update Exam_UserTestPaper WITH(ROWLOCK)
Set LastExamDate=GetDate(),ExamTime=Case When @ExamTime>IsNull(ExamTime,0) Then @ExamTime Else  ExamTime End 
Where ID=@UserTestPaperID And UserID=@UserID;
Select u.ForceUserId,t.ExamEndDate 
From Exam_UserTestPaper u WITH(NOLOCK)
inner join Exam_TestPaper t WITH(NOLOCK) on u.TestPaperID=t.ID 
Where u.ID=@UserTestPaperID";
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@UserTestPaperID", System.Data.SqlDbType.BigInt, 0, UserTestPaperID);
            Pl.addParameter("@ExamTime", System.Data.SqlDbType.BigInt, 0, ExamTime);
            Pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            DataTable Dt = new DataTable();
            ReturnCode Rt = DataSource.Query(sqlText, Pl, Dt);
            // When the SELECT returns no row, forceUserId keeps the value the caller passed in.
            if (Dt.Rows.Count > 0)
            {
                forceUserId = PublicFuction.CNullToInt64(Dt.Rows[0]["ForceUserId"]);
                // forceUserId ends as one of three kinds of value: the stored ForceUserId when it
                // is positive, -1 when it is not, or 0 as set below.
                forceUserId = forceUserId > 0 ? forceUserId : -1;
                if (IsMandatoryAssignment)
                {
                    // When the flag is on and the current time has reached or passed the paper's
                    // ExamEndDate, forceUserId becomes 0, whatever was stored. A null ExamEndDate
                    // makes Convert.ToDateTime return DateTime.MinValue, which counts as passed.
                    if (DateTime.Now.CompareTo(Convert.ToDateTime(Dt.Rows[0]["ExamEndDate"])) >= 0)
                    {
                        forceUserId = 0;
                    }
                }
            }
            Pl.clareParameters();
            return Rt;
        }


        /// <summary>
        /// 结束答题
        /// </summary>
        /// <param name="UserTestPaperID">分配考试记录ID</param>
        /// <returns></returns>
        public ReturnCode ExamFinish(long UserTestPaperID)
        {
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList Pl = new ParameterList();
                Pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                // The assignment ID is given as a string to a BigInt parameter. The end time is
                // the server's local time, formatted to the second.
                Pl.addParameter("@UserTestPaperID", System.Data.SqlDbType.BigInt, 0, UserTestPaperID.ToString());
                Pl.addParameter("@ExamEndDate", System.Data.SqlDbType.DateTime, 20, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Rt = DataSource.RunProc("HumanResource_Exam_TestPaper_Finish", Pl);
                Pl.clareParameters();
            }
            catch (Exception ex)
            {
                Rt.Code = -999;
                Rt.Summary = ex.Message;
            }
            return Rt;
        }
        public ReturnCode ExamCheckFinish(long UserTestPaperID)
        {
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList Pl = new ParameterList();
                // Calls the finish-check proc for the current user's assignment. Any exception
                // becomes Code -999, as in ExamFinish.
                Pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                Pl.addParameter("@UserTestPaperID", System.Data.SqlDbType.BigInt, 0, UserTestPaperID.ToString());
                Rt = DataSource.RunProc("HumanResource_Exam_TestPaper_CheckFinish", Pl);
                Pl.clareParameters();
            }
            catch (Exception ex)
            {
                Rt.Code = -999;
                Rt.Summary = ex.Message;
            }
            return Rt;
        }
        #endregion
        /// <summary>
        /// For one assignment ID, groups answers by the question's KnowledgePoints. For each group
        /// it sums the maximum question score and the tester's score. For example, two questions
        /// worth 5 each with scores 5 and 2 give 10 and 7. All joins are Inner Joins, so an answer
        /// drops out when its content, question or question type row is missing.
        /// </summary>
        public DataTable QueryKPAnalysis(int Id) {
            string sqlText = @"select q.KnowledgePoints,sum(c.QuestionScore)as totalQuestionScore,sum(a.TesterScore)as totalTesterScore
 from Exam_UserTestPaper u WITH(NOLOCK) 
 inner join Exam_UserTestPaperAnswer a WITH(NOLOCK)  on u.ID = a.UserTestPaperID
 inner join Exam_TestPaperContent c WITH(NOLOCK)  on a.TestPaperContentID = c.ID
 inner join Exam_Question q WITH(NOLOCK)  on c.QuestionID =q.ID
 inner join Exam_QuestionType q1 WITH(NOLOCK)  on q.QuestionTypeID = q1.ID
 where u.ID=" + Id+@" group by q.KnowledgePoints
";
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            return Dt;        
        }
        public DataTable QueryDataTable(int top,string cols, string condition)
        {
            // top 0 or below adds no TOP clause. Null or empty cols selects *. For example, top 10
            // with no cols gives "Select top 10 * from ...". The inner join to Exam_TestPaper
            // drops assignments whose paper row is missing.
            string sqlText = string.Format(@"Select {0} {1} from Exam_UserTestPaper u WITH(NOLOCK)  Inner Join Exam_TestPaper t WITH(NOLOCK)  On u.TestPaperID = t.ID", top > 0 ? "top " + top : "", string.IsNullOrEmpty(cols) ? "*" : cols);
            // A non-empty condition is added after " where " as it is, so it must not start with
            // And.
            if (!string.IsNullOrEmpty(condition))
            {
                sqlText += " where " + condition;
            }
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            return Dt;
        }
        public ReturnCode ExamForceExit(long UserTestPaperID, long UserId)
        {
            ReturnCode Rt = new ReturnCode();
            try
            {
                ParameterList Pl = new ParameterList();
                // Uses the same proc as ExamFinish, but the target examinee is sent as @UserID and
                // the current user as @ForceUserId. This is how an assignment is finished on
                // someone else's behalf.
                Pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, UserId);
                Pl.addParameter("@ForceUserId", System.Data.SqlDbType.BigInt, 0,COSystemLib.Ado.SystemUsers.UserID);                
                Pl.addParameter("@UserTestPaperID", System.Data.SqlDbType.BigInt, 0, UserTestPaperID);
                Pl.addParameter("@ExamEndDate", System.Data.SqlDbType.DateTime, 20, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Rt = DataSource.RunProc("HumanResource_Exam_TestPaper_Finish", Pl);
                Pl.clareParameters();
                // The operation is logged when Code is 0 or above, a wider rule than the Code > 0
                // test used by Del and ArrangeUserID.
                if (Rt.Code >= 0)
                    new SystemOperationLog().add(string.Format("强制员工[{0}]考试[{1}]交卷",UserId,UserTestPaperID));
            }
            catch (Exception ex)
            {
                Rt.Code = -999;
                Rt.Summary = ex.Message;
            }
            return Rt;
        }
        public ReturnCode ImportPerformance(Hashtable ht)
        {
            ReturnCode Rt = new ReturnCode();
            try
            {
                // Every hashtable entry is turned into a parameter, then the current user is added
                // as @UserID. Any exception becomes Code -999.
                ParameterList Pl = PublicFunction.Hashtable2Pl(ht);
                Pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
                Rt = DataSource.RunProc("HumanResource_Exam_TestPaperPerformanceImport", Pl);
                Pl.clareParameters();
            }
            catch (Exception ex)
            {
                Rt.Code = -999;
                Rt.Summary = ex.Message;
            }
            return Rt;
        }

        /// <summary>
        /// 修改考试进度
        /// </summary>
        /// <param name="LogID">考试日志ID</param>
        /// <param name="UserTestPaperID">用户考试ID</param>
        /// <returns></returns>
        public string UpdateUserTestPaperLog(long LogID, long UserTestPaperID)
        {
            // Closes one log row at a single @now, storing its length in seconds and setting
            // status 1. It then sums Second over all closed logs of the assignment and writes that
            // sum to ExamTime when it differs. For example, closed logs of 120 and 300 give 420; a
            // stored ExamTime of 400 gives a difference of 20, so ExamTime becomes 420. A null
            // ExamTime makes @cha null, the IF test is not true, and nothing is written.
            string sqlText = string.Format(@"
Declare @now datetime,@sum int, @cha int 
Select @now=getdate()            
Begin Transaction 
Update Exam_UserTestPaperLog 
Set EndDate=@now,Second=DATEDIFF(SECOND,BeginDate,@now),status=1
Where ID={0}
Select @sum =sum(isnull(Second,0)) From Exam_UserTestPaperLog WITH(NOLOCK)  Where UserTestPaperID={1} And Status=1
Select @cha =@sum-ExamTime  From Exam_UserTestPaper WITH(NOLOCK)  Where ID={1}
IF(@cha!=0) 
Update Exam_UserTestPaper set ExamTime=@sum Where ID={1}
Commit Transaction", LogID,UserTestPaperID);
            // Returns the Execute result's Code as a string, not a ReturnCode.
            return DataSource.Execute(sqlText,null).Code.ToString ();
        }
        /// <summary>
        /// 插入考试进度
        /// </summary>
        /// <param name="UserTestPaperID">用户考试ID</param>
        /// <returns></returns>
        public string InsertUserTestPaperLog(long UserTestPaperID)
        {
            // Opens a log row with status 0 and copies the current ExamTime into LastExamTime.
            // Status 0 rows are left out of the sum in UpdateUserTestPaperLog until that method
            // closes them.
            string sqlText = string.Format(@"
Declare @sum int 
Select @sum=ExamTime From Exam_UserTestPaper WITH(NOLOCK)  Where ID={0}
Insert Into Exam_UserTestPaperLog(UserTestPaperID,BeginDate,Status,LastExamTime)
values({0},getdate(),0,@sum) 
Select SCOPE_IDENTITY()
", UserTestPaperID);
            DataTable Dt = new DataTable();
            DataSource.Query(sqlText, null, Dt);
            // SCOPE_IDENTITY() gives the new log row's ID, returned as a string. The caller passes
            // it to UpdateUserTestPaperLog to close the row.
            return Dt.Rows[0][0].ToString();
        }
    }
}
