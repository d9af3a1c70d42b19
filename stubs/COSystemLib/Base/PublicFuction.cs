// Stand-in for the COSystemLib framework (not to be had here): value conversions.
namespace COSystemLib.Base
{
    public class PublicFuction
    {
        public static int CNullToInt(object value)
        {
            int n;
            return value != null && int.TryParse(value.ToString(), out n) ? n : 0;
        }

        public static long CNullToInt64(object value)
        {
            long n;
            return value != null && long.TryParse(value.ToString(), out n) ? n : 0;
        }

        public static string CNullToStr(object value)
        {
            return value == null ? "" : value.ToString();
        }

        public static string CStrToSqlStr(string value)
        {
            return value.Replace("'", "''");
        }
    }
}
