/*
 * Represents one node of an in-memory paper-type tree: it holds the values read from one DataRow
 * and a list of child nodes. Children are attached with addChild and read back through Childs and
 * hasChild. getChildById searches depth-first below the node and never compares the node itself.
 */
using System;
using System.Data;

namespace ExamManagerLib{
	/// <summary>
	/// TestPaperItem 的摘要说明。
	/// </summary>
	public  class TestPaperItem
	{		
		private int id;
		private string name;
		private int fatherID;
		private int layer;
		private string orderID;
		private string ancestorID;
		/// <summary>
		/// Holds only TestPaperItem objects; the Childs property copies them into a typed array.
		/// </summary>
		private System.Collections.ArrayList childs = new System.Collections.ArrayList();

		/// <summary>
		/// 空构造函数
		/// </summary>
		public TestPaperItem()
		{
		}
		/// <summary>
		/// TreeNode构造函数
		/// </summary>
		/// <param name="dr"></param>
		public TestPaperItem(System.Data.DataRow dr)
		{
			// Reads the columns ID, TestPaperTypeName, ParentID, Layer, OrderID and AncestorID, so
			// the row must contain all of them.
			id= COSystemLib.Base.PublicFuction.CNullToInt(dr["ID"]);
			name = COSystemLib.Base.PublicFuction.CNullToStr(dr["TestPaperTypeName"]);
			fatherID = COSystemLib.Base.PublicFuction.CNullToInt(dr["ParentID"]);
			layer = COSystemLib.Base.PublicFuction.CNullToInt(dr["Layer"]);
			orderID = COSystemLib.Base.PublicFuction.CNullToStr(dr["OrderID"]);
			ancestorID = COSystemLib.Base.PublicFuction.CNullToStr(dr["AncestorID"]);
		}

		/// <summary>
		/// 获取ID
		/// </summary>
		public int ID{ get{ return this.id; } }

		/// <summary>
		/// 获取和设置类型名
		/// </summary>
		public string Name{
			get{ return this.name; }
			set{ this.name = value; }
		}

		/// <summary>
		/// 获取和设置父亲id
		/// </summary>
		public int ParentID{
			get{ return this.fatherID; }
			set{ this.fatherID = value; }
		}

		/// <summary>
		/// 获取和设置层
		/// </summary>
		public int Layer{
			get{ return this.layer; }
			set{ this.layer = value; }
		}

		/// <summary>
		/// 获取和设置次序
		/// </summary>
		public string OrderID{
			get{ return orderID; }
			set{ this.orderID = value; }
		}

		/// <summary>
		/// 获取和设置祖先ID
		/// </summary>
		public string AncestorID{
			get{ return this.ancestorID; }
			set{ this.ancestorID = value; }
		}

		/// <summary>
		/// 获取是否有孩子
		/// </summary>
		public bool hasChild{
			get{ return Childs.Length > 0; }
		}

		/// <summary>
		/// 获取孩子数组
		/// </summary>
		public TestPaperItem[] Childs{
			get{
				// Builds a new array on each call, so changing the returned array does not change
				// the tree; hasChild makes the same copy.
				TestPaperItem[] childs = new TestPaperItem[this.childs.Count];
				this.childs.CopyTo(childs);
				return childs;
			}
		}

		/// <summary>
		/// 增加一个孩子
		/// </summary>
		/// <param name="item"></param>
		public void addChild(TestPaperItem item){
			this.childs.Add(item);
		}

		/// <summary>
		/// 获得孩子，递归获得孩子
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public TestPaperItem getChildById(int id){
			// Pre-order depth-first search that returns the first match in child order, or null
			// when nothing matches or there are no children; e.g. with A(1) holding B(5),
			// searching for 5 skips A, recurses into it and returns B.
			TestPaperItem temp = null;
			for (int i=0;i < this.childs.Count;i++){
				if (Childs[i].ID.Equals(id))
					temp = Childs[i];
				else{
					if (Childs[i].hasChild){
						temp = Childs[i].getChildById(id);
					}
				}
				// Stopping at the first hit keeps a later sibling's search from overwriting it,
				// possibly with null.
				if (temp != null)
					break;
			}
			return temp;
		}		
	}
}
