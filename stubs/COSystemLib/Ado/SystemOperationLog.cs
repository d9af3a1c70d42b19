// Stand-in for the COSystemLib framework (not to be had here): the operation log.
using System.Data;

namespace COSystemLib.Ado
{
    public class SystemOperationLog
    {
        public void add(string content)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            pl.addParameter("@Content", SqlDbType.NVarChar, 2000, content);
            DataSource.Execute("Insert Into System_OperationLog(UserID,Content,CreateTime) values(@UserID,@Content,GetDate())", pl);
        }
    }
}
