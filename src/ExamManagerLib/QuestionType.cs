/*
 * Reads and maintains the question-type hierarchy in Exam_QuestionType. Reads return either a flat
 * list ordered by OrderStr or a stored procedure's tree result. Add takes Layer and DepartmentID
 * from the parent in SQL, and Del refuses when the type or any of its descendants still has
 * questions. Each write is a single batch inside a transaction.
 */
using System.Collections;
using System.Data;
using System.Web; //HttpContext上下文类
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib;
namespace ExamManagerLib
{
    /// <summary>
    /// 题目类型类
    /// </summary>
    public class QuestionType
    {
        public QuestionType()
        {
        }
        public DataTable FindAll()        
        {              
            string SQLString = " Select * From Exam_QuestionType  WITH(NOLOCK) Order By OrderStr";
            DataTable Dt = new DataTable();
            DataSource.Query(SQLString,null, Dt);
            return Dt;
        }
        
        public DataTable Query(Hashtable ht)
        {
            ht.Add("@UserID", SystemUsers.UserID);
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable Dt = new DataTable();
            DataSource.RunProc("Exam_QuestionType_GetTree", pl, Dt);
            return Dt;
        }

        public DataTable Query(string Condition)
        {
            string SQLString = " Select A.* From Exam_QuestionType A  WITH(NOLOCK)  Where 1=1";
            // Condition is appended raw after "Where 1=1" and may use alias A.
            if(Condition != null)
            {
                SQLString += Condition ;
            }
            SQLString +=" Order By OrderStr";
            DataTable Dt = new DataTable();
            DataSource.Query(SQLString, null, Dt);
            return Dt;
        }

        /// <summary>
        /// The DepartmentID argument, or null when it is 0 or less, is overwritten by the parent's
        /// DepartmentID whenever the parent row exists. Layer is the parent's Layer plus 1, so a
        /// parent at Layer 2 gives 3. When no parent row matches, Layer becomes 1 and the argument
        /// is kept.
        /// </summary>
        public ReturnCode Add(string TypeName, long ParentID,long DepartmentID)
        {
            ReturnCode rc=new ReturnCode();
            string SQLString = "Begin Transaction \n" +
            "Declare @ParentID bigint,@TypeName varchar(400),@Layer varchar(400),@DepartmentID bigint \n" +
            "Select @ParentID="+ParentID+",@TypeName='"+PublicFuction.CStrToSqlStr(TypeName)+"',@DepartmentID="+(DepartmentID > 0? DepartmentID.ToString():"null")+" \n" +
            "Select @Layer=IsNull(Layer,0)+1,@DepartmentID=DepartmentID From Exam_QuestionType  WITH(NOLOCK) Where ID=@ParentID \n" +
            "Insert Into Exam_QuestionType(QuestionTypeName,ParentID,Layer,OrderID,DepartmentID,CreateUserID) \n" +
            "Select @TypeName,@ParentID,IsNull(@Layer,1),1,@DepartmentID,"+ HttpContext.Current.Session["UserID"].ToString() +" \n";
            SQLString += "Commit Transaction";
            rc = DataSource.Execute(SQLString, null);
            return rc;
        }


        /// <summary>
        /// Changes only the name and the update user and time, and leaves the position in the tree
        /// as it is.
        /// </summary>
        public ReturnCode Edit(string TypeName,long ID)
        {
            ReturnCode rc = new ReturnCode();
            string SQLString = "Begin Transaction \n" +
            "Declare @ID bigint,@TypeName varchar(400),@Layer varchar(400) \n" +
            "Select @ID="+ID+",@TypeName='"+PublicFuction.CStrToSqlStr(TypeName)+"' \n" +
            "Update Exam_QuestionType Set QuestionTypeName=@TypeName,UpdateUserID="+ HttpContext.Current.Session["UserID"].ToString() +",UpdateTime=GetDate() \n"+
            "Where ID=@ID  \n";
            SQLString += "Commit Transaction";
            rc = DataSource.Execute(SQLString, null);
            return rc;
        }


        /// <summary>
        /// Returns Code -100 when any question uses this type or a descendant. Otherwise it deletes
        /// the row only if no type names it as ParentID. A type with children therefore stays,
        /// though the batch still runs.
        /// </summary>
        public ReturnCode Del(long ID)
        {
            ReturnCode rc=new ReturnCode();
            DataTable Dt = new DataTable();
            string SQLString="";
            // Matches when "|ID|" appears in the type's AncestorID followed by its own ID, which
            // covers the type itself and every type below it.
            SQLString = " select * from Exam_Question  WITH(NOLOCK) \n" +
                        "Where QuestionTypeID in (select ID from Exam_QuestionType b  WITH(NOLOCK) where (b.AncestorID+'|'+convert(varchar(10),b.ID)+'|' like '%|'+convert(varchar(10),"+ID+")+'|%')) ";
            DataSource.Query(SQLString,null, Dt);
            if (Dt.Rows.Count > 0)
            {
                rc.Code = -100;
                rc.Summary = "该分类下存在题目，不能删除！";
                return rc;            
            }
            else
            {
                SQLString = "Begin Transaction \n" +
                "Declare @ID bigint \n" +
                "Select @ID="+ID +"\n"+
                "Delete Exam_QuestionType  \n" +
                "Where ID IN(@ID) And ID NOT IN(Select ParentID From Exam_QuestionType  WITH(NOLOCK) )  \n";
                SQLString += "Commit Transaction";
                rc = DataSource.Execute(SQLString, null);
                return rc;            
            }
        }
    }
}
