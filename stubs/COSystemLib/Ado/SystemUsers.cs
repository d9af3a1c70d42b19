// Stand-in for the COSystemLib framework (not to be had here): the signed-in user, from the ASP.NET session.
using System.Web;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    public class SystemUsers
    {
        public static long UserID
        {
            get { return PublicFuction.CNullToInt64(HttpContext.Current.Session["UserID"]); }
        }

        public static long DepartmentID
        {
            get { return PublicFuction.CNullToInt64(HttpContext.Current.Session["DepartmentID"]); }
        }
    }
}
