/*
 * Loads all paper-type rows for department 0 into a tree of TestPaperItem nodes under an empty
 * root, and answers lookups by ID. The constructor loads at once, and load appends to the same
 * root, so calling it again adds every row a second time.
 */
namespace ExamManagerLib{
	/// <summary>
	/// test-tree 的摘要说明。
	/// </summary>
	public class TestPaperTree{
		private TestPaperItem root = new TestPaperItem();	

		/// <summary>
		/// 构造函数
		/// </summary>
		public TestPaperTree(){
			load();
		}
		
		/// <summary>
		/// 获取根
		/// </summary>
		public TestPaperItem Root{
			get{	
				return this.root;
			}
		}
	
			
		/// <summary>
		/// 加载一个树
		/// </summary>		
        public void load(){
			System.Collections.Hashtable ht =new System.Collections.Hashtable();
		    ht.Add("@DepartmentID",0);
			System.Data.DataTable dt = new ExamManagerLib.TestPaperType().Query(ht);

			int num=dt.Rows.Count;
			TestPaperItem temp = null;
			for (int i=0;i<num;i++){
				System.Data.DataRow r = dt.Rows[i];
				temp = new TestPaperItem(r);
				if (temp.Layer == 1)
					this.root.addChild(temp);
				else{
					// Rows above layer 1 go under the node named by their ParentID, which must
					// already be in the tree, so parents must come before their children in the
					// result.
					this.root.getChildById(COSystemLib.Base.PublicFuction.CNullToInt(r["ParentID"]))
						.addChild(temp);
				}
			}
		}
		
		/// <summary>
		/// 按ID获得节点
		/// </summary>
		/// <param name="ID"></param>
		/// <returns></returns>
		public TestPaperItem findById(int ID){
			return root.getChildById(ID);
		}
						
		/// <summary>
		/// 按ID查找结点的父亲
		/// </summary>
		/// <param name="ID"></param>
		/// <returns></returns>
		public TestPaperItem findParentById(int ID){
			TestPaperItem temp = root.getChildById(ID);
			if (temp != null)
				return root.getChildById(temp.ParentID);
			return null;
		}
					
	}
}
