/*
 * Reads and writes the Exam_TestPaperType table of paper types. Rows are listed by plain SQL or by
 * the Exam_TestPaperType_GetTree procedure, and types are added, renamed and deleted with SQL
 * batches built as strings and wrapped in a transaction. Add and Edit record the user from the web
 * session. Del refuses to delete while papers remain in the type or below it.
 */
using System.Data;
using System.Collections;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib;

namespace ExamManagerLib{
	/// <summary>
	/// TestPaperType 的摘要说明
	/// </summary>
	public class TestPaperType{

		public TestPaperType(){
		}

		#region "find"
		/// <summary>
		/// 获取全部试题分类
		/// </summary>
		/// <returns></returns>
		public DataTable FindAll(){
			string sSql=" Select * From Exam_TestPaperType Order By OrderStr";
			DataTable dt=new DataTable();         
            DataSource.Query(sSql,null, dt);
			return dt;	
		}	

		/// <summary>
		/// 获取试卷分类树
		/// </summary>
		/// <param name="ht"></param>
		/// <returns></returns>
		public DataTable Query(Hashtable ht){
			// Adds @UserID to the caller's Hashtable, so passing the same table again makes
			// Hashtable.Add throw for the duplicate key.
			ht.Add("@UserID",SystemUsers.UserID);
			ParameterList pl = PublicFunction.Hashtable2Pl(ht);
			DataTable dt=new DataTable();  
			DataSource.RunProc("Exam_TestPaperType_GetTree", pl, dt);
			return dt;	
		}

		/// <summary>
		/// 按条件查询试卷分类
		/// </summary>
		/// <param name="Condition">查询条件</param>
		/// <returns></returns>
		public DataTable Query(string Condition){
			// Condition is appended as-is after Where 1=1, so it should begin with a clause such
			// as And.
			string sSql=" Select A.* From Exam_TestPaperType A  Where 1=1";
			if (Condition!=null)
			{
				sSql+=Condition;
			}
			sSql+="Order By OrderStr";
			DataTable dt=new DataTable();         
			DataSource.Query(sSql,null, dt);
			return dt;	

		}


		#endregion

		#region "Add","Edit","Del"
		/// <summary>
		/// 添加
		/// </summary>
		/// <param name="TypeName"></param>
		/// <param name="ParentID"></param>
		/// <returns></returns>
		public ReturnCode Add(string TypeName,long ParentID,long DepartmentID){			
			ReturnCode r = new ReturnCode();
			string sSql;
            sSql="Begin Transaction \n";
			sSql+="Declare @ParentID bigint,@TypeName varchar(400),@Layer varchar(400),@DepartmentID bigint \n";
			sSql+="Select @ParentID="+ParentID+",@TypeName='"+PublicFuction.CStrToSqlStr(TypeName)+"',@DepartmentID="+((DepartmentID>0) ? DepartmentID.ToString():"null")+" \n";
			// If the parent row exists, the new layer is its layer plus one (null counts as 0) and
			// the department comes from the parent. Otherwise both keep their earlier values, and
			// IsNull below turns the null layer into 1; e.g. a parent at layer 2 gives layer 3.
			sSql+="Select @Layer=IsNull(Layer,0)+1,@DepartmentID=DepartmentID From Exam_TestPaperType Where ID=@ParentID \n";
			sSql+="Insert Into Exam_TestPaperType(TestPaperTypeName,ParentID,Layer,OrderID,DepartmentID,CreateUserID) \n";
			// Needs a current HTTP request whose session holds UserID; OrderID is always inserted
			// as 1.
			sSql+="Select @TypeName,@ParentID,IsNull(@Layer,1),1,@DepartmentID,"+System.Web.HttpContext.Current.Session["UserID"].ToString()+" \n";			
            sSql+="Commit Transaction";
			r=DataSource.Execute(sSql,null);
			return r;
		}

		

		/// <summary>
		/// 编辑
		/// </summary>
		/// <param name="TypeName"></param>
		/// <param name="ID"></param>
		/// <returns></returns>
		public ReturnCode Edit(string TypeName,long ID){			
			ReturnCode r = new ReturnCode();
			string sSql;
			sSql="Begin Transaction \n";
			sSql+="Declare @ID bigint,@TypeName varchar(400),@Layer varchar(400) \n";
			sSql+="Select @ID="+ID+",@TypeName='"+PublicFuction.CStrToSqlStr(TypeName)+"' \n";
			// UpdateTime comes from the database server's clock through GetDate().
			sSql+="Update Exam_TestPaperType Set TestPaperTypeName=@TypeName,UpdateUserID="+System.Web.HttpContext.Current.Session["UserID"].ToString()+",UpdateTime=GetDate() \n";
			sSql+="Where ID=@ID  \n";
			sSql+="Commit Transaction";
			r=DataSource.Execute(sSql,null);
			return r;
		}


		/// <summary>
		/// 删除
		/// </summary>
		/// <param name="ID"></param>
		/// <returns></returns>
		public ReturnCode Del(long ID){			
			ReturnCode r = new ReturnCode();
			
			DataTable dt = new DataTable();  
			string sSql="";
	        // Finds papers whose type is ID or a descendant of it: each type's path AncestorID|ID|
	        // is matched against |ID|; e.g. a type 7 with AncestorID '|1|3' has the path
	        // '|1|3|7|', which matches ID 3 or 7.
	        sSql=" select * from Exam_TestPaper \n" +
				 "Where TestPaperTypeID in (select ID from Exam_TestPaperType b where" +
				  " (b.AncestorID+'|'+convert(varchar(10),b.ID)+'|' like '%|'+convert(varchar(10),"+ID+")+'|%')) ";
			COSystemLib.DataSource.Query(sSql,null,dt);
			if (dt.Rows.Count>0)
			{			
				r.Code = -100;
				r.Summary = "该分类下存在试卷，不能删除！";
				return r;
			}
			else
			{
				sSql="Begin Transaction \n";
				//删除目标节点，有子节点时不删除
				sSql+="Declare @ID bigint \n";
				sSql+="Select @ID="+ID+"\n";
				sSql+="Delete Exam_TestPaperType  \n";
				// The NOT IN test skips any type that is still some row's parent, so a type with
				// children stays in place and no -100 code is set.
				sSql+="Where ID IN(@ID) And ID NOT IN(Select ParentID From Exam_TestPaperType)  \n";
				sSql+="Commit Transaction";
				r=DataSource.Execute(sSql,null);
			}
			return r;
		}
		#endregion
		
	}
}
