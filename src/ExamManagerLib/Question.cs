/*
 * Loads, counts, renders and saves exam questions and their answer options by building T-SQL text
 * and running it through DataSource, and limits most reads to question types in the departments
 * the current user manages. GetQuestion turns a question table into a JavaScript object-literal
 * string. For each row it calls QueryItem and then GetQuestionItem to fetch the options and build
 * the answer text. Add and Edit each build one batch under XACT_ABORT and an explicit transaction:
 * it writes the question row, then its options, then resets QuestionItemCount. QuestionItem and
 * QuestionTree build an in-memory type hierarchy from QuestionType.Query in one pass, so parents
 * must come before their children.
 */
using System;
using System.Text;
using System.Collections;
using System.Data;
using System.Web;
using System.Collections.Generic;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib;
namespace ExamManagerLib
{
    /// <summary>
    /// 题目类
    /// </summary>
    public class Question : BusinessBase
    {
        /// <summary>
        /// Option labels by position in GetQuestionItem: option index 0 is 'A' and index 2 is 'C'.
        /// An option index of 26 or more throws IndexOutOfRangeException.
        /// </summary>
        public static string Answer = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public Question()
            : base("Exam_Question")
        {
        }

        public DataTable Query(string Conditon)
        {
            // The Dep CTE starts from the departments the user manages and recursively adds each
            // child department. A managed DepartmentID of '0' is compared as '' against
            // FatherDepartmentID, so it pulls in departments whose parent is ''.
            string SQLString = 
        "With Dep As ( \n"+
        "Select Convert(varchar(20),DepartmentID) DepartmentID From System_UserDepartmentManage WITH(NOLOCK) "+
        "	Where  UserID="+SystemUsers.UserID+" \n"+
        "	Union All\n"+
        "	Select  Convert(varchar(20),AA.DepartmentID) DepartmentID From System_Department AA WITH(NOLOCK) \n"+
        "	Inner Join Dep D On AA.FatherDepartmentID=Case When D.DepartmentID='0' Then '' Else D.DepartmentID End	\n"+
        ")\n";
            // A question passes when its type's department is in Dep or is 0. A type with a null
            // DepartmentID, or a question with no matching type row through the left join, counts
            // as 0 and always passes.
            SQLString += " Select A.* ,B.QuestionTypeName,L.ParamValueName as QuestionKindName  \n"+
                         " From Exam_Question A WITH(NOLOCK)  Left Join Exam_QuestionType B  WITH(NOLOCK) On A.QuestionTypeID=B.ID \n"+
                         " Left Join System_ParamValue L  WITH(NOLOCK) On A.QuestionKind=L.ParamValueID And L.ParamTypeID=104035 \n"+
                         " Left Join System_Users D WITH(NOLOCK) On A.CreateUserID=D.UserID \n"+
                         " Where 1=1  And Exists(Select 1 From (Select DepartmentID From Dep Union Select 0 DepartmentID) T Where T.DepartmentID=IsNull(B.DepartmentID,0)) \n";
            
            // Conditon is appended as raw SQL after the Where clause, so it must start with " And"
            // and may use the aliases A, B, L and D. Null adds nothing.
            if (Conditon != null)
                SQLString += Conditon;
            SQLString += "  Order by A.OrderID Desc ,A.ID Desc ";
            DataTable Dt = new DataTable();
            DataSource.Query(SQLString, null, Dt);
            return Dt;
        }

        /// <summary>
        /// Adds two keys to the caller's hashtable. Passing the same Hashtable twice throws
        /// ArgumentException, because Hashtable.Add rejects duplicate keys.
        /// </summary>
        public DataTable Query(Hashtable ht)
        {
            ht.Add("@UserID", SystemUsers.UserID);
            ht.Add("@TempDepartmentID", HttpContext.Current.Session["DepartmentID"]);
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable Dt = new DataTable();
            DataSource.RunProc("Exam_Question_Query", pl, Dt);
            return Dt;
        }

        /// <summary>
        /// Uses the same department scope as Query and returns one row per KnowledgePoints value
        /// with the number of questions that have it.
        /// </summary>
        public DataTable QueryKnowledgePoints(string Condtion)
        {
            string SQLString =
        "With Dep As ( \n" +
        "Select Convert(varchar(20),DepartmentID) DepartmentID From System_UserDepartmentManage WITH(NOLOCK) " +
        "	Where  UserID=" + SystemUsers.UserID + " \n" +
        "	Union All\n" +
        "	Select  Convert(varchar(20),AA.DepartmentID) DepartmentID From System_Department AA WITH(NOLOCK) \n" +
        "	Inner Join Dep D On AA.FatherDepartmentID=Case When D.DepartmentID='0' Then '' Else D.DepartmentID End	\n" +
        ")\n";
            SQLString += " Select A.KnowledgePoints,Count(*) As Count  \n"+
                         " From Exam_Question A WITH(NOLOCK)  \n"+
                         " Left Join Exam_QuestionType B On A.QuestionTypeID=B.ID \n"+
                         "Where 1=1 And Exists(Select 1 From (Select DepartmentID From Dep Union Select 0 DepartmentID) T Where T.DepartmentID=IsNull(B.DepartmentID,0))  ";
            // Condtion goes in before Group by, so it filters questions through aliases A and B
            // before they are counted.
            if (Condtion != null)
                SQLString += Condtion;
            SQLString += "  Group by A.KnowledgePoints \n";
            DataTable Dt = new DataTable();
            DataSource.Query(SQLString, null, Dt);
            return Dt;
        }

        /// <summary>
        /// Returns true only when no user answer points at any test-paper entry built from this
        /// question, which means the question has never been answered. Top 1 stops at the first
        /// hit.
        /// </summary>
        public bool IsEdit(long ID)
        {
            string SQLString =
        "Select Top 1 1 From Exam_UserTestPaperAnswer WITH(NOLOCK)  Where TestPaperContentID IN(Select ID From  Exam_TestPaperContent WITH(NOLOCK)  Where QuestionID=@ID) \n";
            DataTable Dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", System.Data.SqlDbType.BigInt, 0, ID);
            DataSource.Query(SQLString,pl, Dt);
            return  Dt.Rows.Count <=0;
        }

        public long QueryKindCount(string Condtion)
        {
            
            long UserID = SystemUsers.UserID;
            // The CTE is copied into the @Dep table variable because a CTE feeds only the single
            // statement after it, and all three branches need the departments. The ';' before With
            // ends the previous statement, which T-SQL requires before a CTE.
            string SQLString =
                 "Declare @ViewRight varchar(10) \n"+
                 "Select @ViewRight=MIN(R.ViewRight)  From System_RoleUser A WITH(NOLOCK)  Left Join System_RoleRight R WITH(NOLOCK)  On A.RoleID=R.RoleID Where A.UserID="+UserID+" And R.MenuID='10403210'  \n"+
                 "Declare @Dep table(DepartmentID varchar(20)) \n" +
                 ";With Dep As ( \n"+
                 "Select Convert(varchar(20),DepartmentID) DepartmentID From System_UserDepartmentManage WITH(NOLOCK)  Where  UserID="+UserID+" \n"+
                 "	Union All\n"+
                 "	Select  Convert(varchar(20),AA.DepartmentID) DepartmentID From System_Department AA WITH(NOLOCK) \n"+
                 "	Inner Join Dep D On AA.FatherDepartmentID=Case When D.DepartmentID='0' Then '' Else D.DepartmentID End	\n"+
                 ")insert into @Dep Select DepartmentID From Dep \n"+
                 " IF(@ViewRight='0') \n"+
                 " Select Count(*) As Count  \n" +
                 " From Exam_Question A WITH(NOLOCK)  Left Join Exam_QuestionType B  WITH(NOLOCK) On A.QuestionTypeID=B.ID \n" +
                 " Where 1=1 And Exists(Select 1 From (Select DepartmentID From @Dep Union Select 0 DepartmentID) T Where T.DepartmentID=IsNull(B.DepartmentID,0)) \n";
            // An IF without BEGIN guards only the next statement, so Condtion is appended into
            // each branch's Where clause separately. That is why it appears three times.
            if (Condtion != null)
                SQLString += Condtion + " \n";
            // Department d1 is in d's subtree when d1's AncestorID plus its own ID starts with d's
            // AncestorID plus d's ID. d itself matches too, since the two paths are equal.
            SQLString += string.Format(
                " IF(@ViewRight='1') \r\n"+
                "Select Count(*) As Count  \r\n"+
                "From Exam_Question A WITH(NOLOCK) \r\n"+
                "Left Join Exam_QuestionType B WITH(NOLOCK)  On A.QuestionTypeID=B.ID\r\n"+
                "Where 1=1 And Exists(Select 1 From (Select DepartmentID From @Dep Union Select 0 DepartmentID) T Where T.DepartmentID=IsNull(B.DepartmentID,0)) \r\n"+
                "And A.CreateUserID IN(\r\n"+
                "    Select UserID From System_Users WITH(NOLOCK)  Where DepartmentID IN(\r\n"+
                "        Select \r\n"+
                "        d1.DepartmentID \r\n"+
                "        From System_department d WITH(NOLOCK)\r\n"+
                "        left join System_department d1 WITH(NOLOCK) on d1.AncestorID+d1.departmentid+'|' like d.AncestorID+d.DepartmentID+'|%'\r\n"+
                "        where d.DepartmentID={0}\r\n"+
                ")) ",SystemUsers.DepartmentID);
            if (Condtion != null)
                SQLString += Condtion+ " \n" ;
            SQLString += " IF(@ViewRight='2') \n"+
                         " Select Count(*) As Count  \n" +
                        " From Exam_Question A  WITH(NOLOCK)  Left Join Exam_QuestionType B  WITH(NOLOCK) On A.QuestionTypeID=B.ID \n" +
                        " Where 1=1 And Exists(Select 1 From (Select DepartmentID From @Dep Union Select 0 DepartmentID) T Where T.DepartmentID=IsNull(B.DepartmentID,0)) \n"+
                        " And A.CreateUserID ="+UserID;
            if (Condtion != null)
                SQLString += Condtion;
            DataTable Dt = new DataTable();
            DataSource.Query(SQLString, null, Dt);
            // Returns the first column of the first row. With no rows the result is 0.
            if (Dt.Rows.Count > 0)
                return PublicFuction.CNullToInt64(Dt.Rows[0][0]);
            return 0;
        }

        /// <summary>
        /// Clamps Index to the range 0 to Count-1. With 3 rows, Index 7 becomes 2 and Index -1
        /// becomes 0. With an empty table, any non-negative Index becomes -1. The output uses
        /// unquoted keys, so it is an object literal rather than strict JSON.
        /// </summary>
        public string GetQuestion(DataTable dt,int Index)
        {
            
            StringBuilder sb = new StringBuilder();
            Index = Index > dt.Rows.Count - 1 ? dt.Rows.Count - 1 : (Index < 0 ? 0 : Index);
            sb.Append("{Question:{");
            sb.Append("Count:" + dt.Rows.Count + ",");
            sb.Append("Index:" + Index + ",");
            sb.Append("Item:[");
            for (int i = 0; i < dt.Rows.Count;i++ )
            {
                
                DataRow Dr = dt.Rows[i];
                // Puts a comma before every item except the first.
                sb.Append((i > 0 ? "," : "") + "{");
                sb.Append("QuestionID:"+Dr["ID"]+",");
                // Only double quotes are escaped with a backslash. Other characters are written as
                // stored.
                sb.Append("QuestionKind:\""+Dr["QuestionKind"].ToString().Replace("\"", "\\\"") + "\",");
                sb.Append("QuestionKindName:\"" + Dr["QuestionKindName"].ToString().Replace("\"", "\\\"") + "\",");
                sb.Append("KnowledgePoints:\"" + Dr["KnowledgePoints"].ToString().Replace("\"", "\\\"") + "\",");
                sb.Append("DifficultyLevel:\"" + Dr["DifficultyLevel"].ToString().Replace("\"", "\\\"") + "\",");
                // Quotes are escaped before ToHtml runs, so ToHtml receives the backslash-escaped
                // text.
                sb.Append("QuestionContent:\"" + PublicFunction.ToHtml(Dr["QuestionContent"].ToString().Replace("\"", "\\\"")) + "\",");
                sb.Append("Remark:\"" + PublicFunction.ToHtml(Dr["Remark"].ToString().Replace("\"", "\\\"")) + "\",");
                string Answer = string.Empty;
                string QuestionItem = string.Empty;
                // Makes one QueryItem round trip per question row. The ID is placed inside the IN
                // list as text.
                DataTable dtItem = QueryItem(" And A.QuestionID IN("+Dr["ID"].ToString()+") \n");
                GetQuestionItem(Dr, dtItem, out QuestionItem, out Answer);
                sb.Append("Score:\"" + Dr["Score"].ToString().Replace("\"", "\\\"") + "\",");
                sb.Append("Answer:\"" + Answer + "\",");
                // TesterAnswer is always emitted empty.
                sb.Append("TesterAnswer:\"\",");
                // QuestionItem is either a bracketed array or the text null, and is written
                // without quotes.
                sb.Append("Item:" + QuestionItem );
                sb.Append("}");
            }
            sb.Append("]");
            sb.Append("}}");
                
            return sb.ToString(); 
        }

        /// <summary>
        /// Both outputs start as the text "null". For kinds 1 to 3 it selects this question's
        /// options from dtItem and renders them as an array. Kind 4 takes the question's own Answer
        /// column. Any other kind leaves both outputs as "null".
        /// </summary>
        public void GetQuestionItem(DataRow dr, DataTable dtItem, out string QuestionItem, out string Answer)
        {
            QuestionItem =  Answer = "null";
            StringBuilder sb = new StringBuilder();
            switch (dr["QuestionKind"].ToString()) 
            {
            case "1"://单选
            case "2"://多选
            case "3"://多空
            // The filter uses the question ID as a number, so dtItem may hold options for many
            // questions.
            DataRow[] drs = dtItem.Select(" QuestionID=" + dr["ID"].ToString());
                // With no options, QuestionItem and Answer both stay "null".
                sb.Append(drs.Length > 0 ?  "[":QuestionItem);
                // Cleared so correct options can be appended. If no option is marked correct,
                // Answer ends up as "".
                Answer = drs.Length > 0 ?  "" : Answer;
                for (int i = 0; i < drs.Length; i++)
                {
                    // Each option object ends with a comma, which is removed after the loop. The
                    // option ID is written unquoted.
                    sb.Append("{ID:" + drs[i]["ID"].ToString() + ",QuestionContent:\"" + PublicFunction.ToHtml(drs[i]["QuestionContent"].ToString().Replace("\"", "\\\"")) + "\"},");
                    if (drs[i]["IsAnswer"].ToString().Equals("1"))
                    {
                        // Kind 3 joins the content of every correct option with no separator.
                        // Kinds 1 and 2 collect letters.
                        if (dr["QuestionKind"].ToString().Equals("3"))
                        {
                            Answer += PublicFunction.ToHtml(drs[i]["QuestionContent"].ToString().Replace("\"", "\\\""));
                        }
                        else
                        {
                            // For example, options 0 to 3 with IsAnswer "1" at indexes 1 and 3
                            // give "B、D、", and the trailing separator is removed below.
                            Answer += Question.Answer[i] + "、";
                        }
                    }
                }
                // Drops the last character, the trailing "、", only for kinds 1 and 2 and only when
                // Answer is not empty.
                Answer = (!dr["QuestionKind"].ToString().Equals("3") && Answer.Length > 0)?Answer.Substring(0, Answer.Length-1):Answer;
                // Removes the trailing comma from the last option object and closes the array.
                QuestionItem = drs.Length > 0 ? sb.ToString().Substring(0, sb.ToString().Length - 1) + "]":QuestionItem;
                break;
            case "4"://简答
                Answer = PublicFunction.ToHtml(dr["Answer"].ToString().Replace("\"", "\\\""));
                QuestionItem = "null";
                break;
            }
        }

        /// <summary>
        /// 查询表   Exam_QuestionItem 的数据
        /// </summary>
        /// <param name="Conditon">查询条件</param>
        public DataTable QueryItem(string Conditon)
        {
            // Orders each question's options by OrderID, which Add and Edit set to the option's
            // zero-based index in the submitted form.
            string SQLString =
                " Select A.*  \n" +
                " From Exam_QuestionItem A  WITH(NOLOCK)  Where 1=1 \n";
            if (Conditon != null)
                SQLString += Conditon;
            SQLString += "  Order by A.QuestionID ,A.OrderID ";
            DataTable Dt = new DataTable();
            DataSource.Query(SQLString, null, Dt);
            return Dt;
        }

        /// <summary>
        /// 查询项目费用计算出错日志
        /// </summary>
        public DataTable queryErrorLog(string Condition, string TypeID)
        {
            // The user ID comes from the session as text. TypeID is passed as a parameter only
            // when it is non-empty, and otherwise pl stays null.
            string SQLString = "select A.*  from  Wygl_Charge_CalcError A  WITH(NOLOCK) \n" + " where A.UserID = " + HttpContext.Current.Session["UserID"].ToString() + " \n";
            ParameterList pl = null;
            if (TypeID != null && !TypeID.Equals(""))
            {
                SQLString += " And A.ChargeItemTypeID=@TypeID \n";
                pl = new ParameterList();
                pl.addParameter("@TypeID", System.Data.SqlDbType.VarChar, 8000, TypeID);
            }
            // Condition is appended only when it is non-blank after trimming.
            if (Condition != null && !Condition.Trim().Equals(""))
            {
                SQLString += Condition;
            }
            SQLString += " Order By A.ID ";
            DataTable Dt = new DataTable();
            DataSource.Query(SQLString, pl, Dt);
            return Dt;

        }

        /// <summary>
        /// Every hashtable entry becomes a VarChar parameter named by its key, so the keys must
        /// carry '@' and match the procedure's parameters. Any exception, including a missing
        /// session UserID, is returned as Code -999 with its message.
        /// </summary>
        public ReturnCode Import(Hashtable ht)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                // The session user ID is added as the first parameter, before the entries.
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
                System.Collections.IDictionaryEnumerator e = ht.GetEnumerator();
                while (e.MoveNext())
                {
                    pl.addParameter(e.Key.ToString(), System.Data.SqlDbType.VarChar, 8000, PublicFuction.CStrToSqlStr(e.Value.ToString()));
                }
                rc = DataSource.RunProc("HumanResource_Exam_Question_Import", pl);
                pl.clareParameters();
            }
            catch(Exception e)
            {
                rc.Code = -999;
                rc.Summary =e.Message;
            }
            
            return rc;
        }

        /// <summary>
        /// Keys from ht become column names and values become quoted literals, and empty values
        /// become NULL. Options are read as QuestionContent0/IsAnswer0, QuestionContent1/IsAnswer1
        /// and so on until the first missing index, so a gap ends the loop.
        /// </summary>
        public ReturnCode Add(Hashtable ht, Hashtable htItem)
        {
            ReturnCode rc = new ReturnCode();
            
            
            StringBuilder sbKey = new StringBuilder();
            StringBuilder sbValue = new StringBuilder();
            string SQLString = 
            "Set XACT_ABORT ON \n"+
            "Begin Transaction \n"+
            "Insert Into Exam_Question\n"+
            "(";
            // Adds two keys to the caller's hashtable, which throws if either is already present.
            ht.Add("CreateUserID",HttpContext.Current.Session["UserID"].ToString());
            // Written first as htItem.Count, which counts both keys of each option, then corrected
            // at the end. Three options give 6 here and 3 afterwards.
            ht.Add("QuestionItemCount", htItem.Count.ToString());
            System.Collections.IDictionaryEnumerator e = ht.GetEnumerator();
            while(e.MoveNext())
            {
                sbKey.Append("[" + PublicFuction.CStrToSqlStr(e.Key.ToString()) + "],");
                if(!e.Value.ToString().Equals(""))
                {
                    sbValue.Append("'"+PublicFuction.CStrToSqlStr(e.Value.ToString())+"',");
                }
                else 
                {
                    sbValue.Append("NULL,");
                }
            }
            if(!sbKey.ToString().Equals(""))
            {
                SQLString +=sbKey.ToString().Substring(0,sbKey.ToString().Length-1)+"\n)Values(\n"+sbValue.ToString().Substring(0,sbValue.ToString().Length -1) +")\n"; 
            }
            // SCOPE_IDENTITY returns the identity generated by the insert above in the same scope,
            // and that value links the option rows to the new question.
            SQLString += "Declare @QuestionID bigint \n" +
                         "Set @QuestionID=SCOPE_IDENTITY()\n";
            int i = 0;
            while (htItem["QuestionContent" + i.ToString()] != null)
            {
                SQLString += "Insert Into Exam_QuestionItem(QuestionID,QuestionContent,IsAnswer,OrderID)values\n" +
                             "(@QuestionID,'" + PublicFuction.CStrToSqlStr(htItem["QuestionContent" + i.ToString()].ToString()) + "','" + PublicFuction.CStrToSqlStr(htItem["IsAnswer" + i.ToString()].ToString()) + "'," + i + "\n" +
                             ")";
                i++;
            }
            SQLString += "Update Exam_Question Set QuestionItemCount=" + i + " Where ID=@QuestionID \n"+
                         "Commit Transaction";
            // The whole batch is sent at once. With XACT_ABORT ON, an error in any statement rolls
            // back the entire transaction.
            rc = DataSource.Execute(SQLString, null);
            return rc;
        }

        /// <summary>
        /// Updates the question row from ht, adding UpdateUserID and UpdateTime, which DateTime.Now
        /// formats in the current culture. Values are quoted with single quotes doubled, and blank
        /// values become NULL. For example, stored options 10, 11 and 12 with submitted ID0=10,
        /// ID1=12 and one new entry: 11 is deleted, 10 and 12 are updated, one option is inserted,
        /// and the count becomes 3.
        /// </summary>
        public ReturnCode Edit(Hashtable ht, Hashtable htItem, long ID)
        {
            ht.Add("UpdateUserID", HttpContext.Current.Session["UserID"].ToString());
            ht.Add("UpdateTime", System.DateTime.Now.ToString());
            StringBuilder sb = new StringBuilder();
            StringBuilder sbItem = new StringBuilder();            
            sbItem.Append("Set XACT_ABORT ON \n" +
                         "Begin Transaction \n" +
                         "Update Exam_Question Set ");
            System.Collections.IDictionaryEnumerator e = ht.GetEnumerator();
            while (e.MoveNext())
            {
                
                // Keys are used as bracketed column names without escaping.
                sb.Append("\n [" + e.Key.ToString() + "]=");
                if (!e.Value.ToString().Trim().Equals(""))
                {
                    sb.Append("'" + e.Value.ToString().Replace("'","''") + "',");
                }
                else
                {
                    sb.Append("Null,");
                }
            }
            if (!sb.ToString().Equals(""))
            {
                sbItem.Append(sb.ToString().Substring(0, sb.ToString().Length - 1) + 
                              " \n Where ID=" + ID + " \n");
            }
            sbItem.Append("Declare @QuestionID bigint \n"+
                          "Select @QuestionID="+ID+" \n");
            string UpdateID = string.Empty;
            StringBuilder sbDB = new StringBuilder();
            int i = 0;
            while (htItem["QuestionContent" + i.ToString()] != null)
            {
                // A submitted option with an ID above 0 updates that row in place and is kept out
                // of the delete below. Any other option is inserted.
                if (htItem["ID" + i] != null && PublicFuction.CNullToInt64(htItem["ID" + i]) > 0)
                {
                    sbDB.Append("Update Exam_QuestionItem \n" +
                                "Set \n" +
                                "QuestionContent='" + PublicFuction.CStrToSqlStr(htItem["QuestionContent" + i.ToString()].ToString()) + "',\n" +
                                "IsAnswer='" + PublicFuction.CStrToSqlStr(htItem["IsAnswer" + i.ToString()].ToString()) + "',\n" +
                                "OrderID=" + i + ",\n" +
                                "QuestionID=@QuestionID \n" +
                                "Where ID=" + PublicFuction.CNullToInt64(htItem["ID" + i]).ToString() + " \n");
                    UpdateID += PublicFuction.CNullToInt64(htItem["ID" + i]) + ",";
                }
                else
                {
                    sbDB.Append("Insert Into Exam_QuestionItem(QuestionID,QuestionContent,IsAnswer,OrderID)values\n" +
                                 "(@QuestionID,'" + PublicFuction.CStrToSqlStr(htItem["QuestionContent" + i.ToString()].ToString()) + "','" + PublicFuction.CStrToSqlStr(htItem["IsAnswer" + i.ToString()].ToString()) + "'," + i + "\n" +
                                 ")\n");
                }
                i++;
            }
            // The delete runs before the updates and inserts so that new rows are not removed.
            // When no IDs were kept, it removes all of this question's options.
            sbItem.Append("Delete Exam_QuestionItem Where QuestionID=@QuestionID \n" + 
                              ((UpdateID.Length > 0) ? " And ID Not IN(" + UpdateID.Substring(0, UpdateID.Length - 1)+") ":"")+" \n" );
            sbItem.Append(sbDB);
            // The count is reset to the number of submitted options.
            sbItem.Append("Update Exam_Question Set QuestionItemCount=" + i + " Where ID=@QuestionID \nCommit Transaction");
            ReturnCode rc = DataSource.Execute(sbItem.ToString(), null);
            return rc;
        }

        /// <summary>
        /// Returns the lowest ViewRight among the user's roles for MenuID. An aggregate over no
        /// rows still returns one row holding NULL, which ToString renders as "".
        /// </summary>
        public string ViewRight(string MenuID)
        {
            string SQLString = "Select MIN(R.ViewRight) From System_RoleUser A  WITH(NOLOCK) \n" +
                               "Left Join System_RoleRight R  WITH(NOLOCK) On A.RoleID=R.RoleID \n" +
                               "Where A.UserID=" + HttpContext.Current.Session["UserID"].ToString() + " And R.MenuID=@MenuID";
            ParameterList pl = new ParameterList();
            pl.addParameter("@MenuID", System.Data.SqlDbType.VarChar, 8000, MenuID);
            DataTable Dt = new DataTable();
            DataSource.Query(SQLString, pl, Dt);
            return Dt.Rows[0][0].ToString();

        }
    }
    /// <summary>
    /// A node in the question-type tree. ID can be set only through the DataRow constructor, and
    /// children are kept in an untyped ArrayList.
    /// </summary>
    public class QuestionItem
    {
        int id;
        string name;
        int fatherID;
        int layer;
        string orderID;
        string ancestorID;
        System.Collections.ArrayList childs = new System.Collections.ArrayList();

        public QuestionItem()
        {
        }
        /// <summary>
        /// Needs the columns ID, QuestionTypeName, ParentID, Layer, OrderID and AncestorID in the
        /// row.
        /// </summary>
        public QuestionItem(DataRow dr)
        {
            this.id = PublicFuction.CNullToInt(dr["ID"]);
            this.name = PublicFuction.CNullToStr(dr["QuestionTypeName"]);
            this.fatherID = PublicFuction.CNullToInt(dr["ParentID"]);
            this.layer = PublicFuction.CNullToInt(dr["Layer"]);
            this.orderID = PublicFuction.CNullToStr(dr["OrderID"]);
            this.ancestorID = PublicFuction.CNullToStr(dr["AncestorID"]);
        }
        public int ID
        {
            get
            {
                return id;
            }
        }
        public string Name
        {
            get
            {

                return name;
            }
            set
            {
                name = value;
            }
        }
        public int ParentID
        {
            get
            {
                return fatherID;
            }
            set
            {
                fatherID = value;
            }
        }

        public int Layer
        {
            get
            {
                return layer;
            }
            set
            {
                layer = value;
            }
        }
        public string OrderID
        {
            get
            {
                return orderID;
            }
            set
            {
                orderID = value;
            }
        }
        public string AncestorID
        {
            get
            {
                return ancestorID;
            }
            set
            {
                ancestorID = value;
            }
        }
        public bool hasChild
        {
            get
            {
                return Childs.Length > 0;
            }
        }

        /// <summary>
        /// Copies the children into a new array on every access, so changes to the returned array
        /// do not affect the node.
        /// </summary>
        public QuestionItem[] Childs
        {
            get
            {
                QuestionItem[] returnList = new QuestionItem[childs.Count];
                childs.CopyTo(returnList);
                return returnList;
            }
        }

        public void addChild(QuestionItem item)
        {
            childs.Add(item);
        }

        /// <summary>
        /// Searches descendants depth-first and returns the first node with the ID, or null. The
        /// node itself is never matched.
        /// </summary>
        public QuestionItem getChildById(int id)
        {
            QuestionItem treeItem = null;
            for (int i = 0; i < childs.Count; i++)
            {
                // Each Childs access here builds a new array copy.
                if (Childs[i].ID.Equals(id))
                    treeItem = Childs[i];
                else if (Childs[i].hasChild)
                {
                    treeItem = Childs[i].getChildById(id);

                }
                if (treeItem != null)
                    break;
            }
            return treeItem;
        }
    }

    /// <summary>
    /// Loads the whole type hierarchy once, in the constructor, under a root node with no data.
    /// </summary>
    public class QuestionTree
    {
        QuestionItem root = new QuestionItem();
        public QuestionTree()
        {
            this.load();
        }
        public QuestionItem Root
        {
            get
            {
                return root;
            }
        }

        /// <summary>
        /// Layer-1 rows attach to the root. Other rows look up their parent among nodes loaded so
        /// far, so the result must list parents first. A parent that is not found yields null, and
        /// addChild then throws NullReferenceException.
        /// </summary>
        public void load()
        {

            Hashtable ht = new Hashtable();
            ht.Add("@DepartmentID",0);
            DataTable dt = new QuestionType().Query(ht);


            QuestionItem item = null;
            int rows = dt.Rows.Count;
            for (int i = 0; i < rows; i++)
            {

                DataRow dr = dt.Rows[i];
                item = new QuestionItem(dr);
                if (item.Layer == 1)
                {

                    root.addChild(item);
                }
                else
                {
                    root.getChildById(PublicFuction.CNullToInt(dr["ParentID"])).addChild(item);
                }

            }

        }

        public QuestionItem findById(int ID)
        {
            return root.getChildById(ID);
        }

        /// <summary>
        /// Finds the node, then looks up its ParentID. A top-level node's ParentID matches no node,
        /// so it returns null.
        /// </summary>
        public QuestionItem findParentById(int ID)
        {

            QuestionItem item = root.getChildById(ID);
            if (item != null)
                return root.getChildById(item.ParentID);
            else
                return null;
        }


    }
}
