// Stand-in for the COSystemLib framework (not to be had here): system parameter values.
using System.Data;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    public class SystemParamValue
    {
        public string getParamValue(string paramTypeID, string paramValueID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@TypeID", SqlDbType.VarChar, 50, paramTypeID);
            pl.addParameter("@ValueID", SqlDbType.VarChar, 50, paramValueID);
            DataTable dt = new DataTable();
            DataSource.Query("Select ParamValue From System_ParamValue Where ParamTypeID=@TypeID And ParamValueID=@ValueID", pl, dt);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0][0]) : "";
        }
    }
}
