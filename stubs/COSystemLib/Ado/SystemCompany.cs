// Stand-in for the COSystemLib framework (not to be had here): the signed-in user's company.
using System.Data;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    public class SystemCompany
    {
        public int CompanyID
        {
            get
            {
                DataTable dt = new DataTable();
                DataSource.Query("Select CompanyID From System_Users Where UserID=" + SystemUsers.UserID, null, dt);
                return dt.Rows.Count > 0 ? PublicFuction.CNullToInt(dt.Rows[0][0]) : 0;
            }
        }
    }
}
