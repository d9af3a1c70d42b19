// Stand-in for the COSystemLib framework (not to be had here): helpers for parameters, text and result rows.
using System.Collections;
using System.Data;

namespace COSystemLib.Base
{
    public class PublicFunction
    {
        /// <summary>分隔组题规则</summary>
        public static char[] ars = { '§' };

        public static ParameterList Hashtable2Pl(Hashtable ht)
        {
            ParameterList pl = new ParameterList();
            foreach (DictionaryEntry e in ht)
                pl.addParameter(e.Key.ToString(), SqlDbType.Variant, 0, e.Value);
            return pl;
        }

        public static string ToHtml(string text)
        {
            return text.Replace("\r\n", "<br>").Replace("\n", "<br>").Replace("\r", "<br>").Replace("\"", "&quot;");
        }

        /// <summary>一条规则：Key=Value 以 ∝ 连接</summary>
        public static Hashtable Str2HashTable(string text)
        {
            Hashtable ht = new Hashtable();
            foreach (string pair in text.Split('∝'))
            {
                int i = pair.IndexOf('=');
                if (i > 0)
                    ht[pair.Substring(0, i)] = pair.Substring(i + 1);
            }
            return ht;
        }

        public static ReturnCode Data2Code(DataTable dt, ref ReturnCode rc)
        {
            if (dt.Rows.Count > 0)
            {
                rc.Code = PublicFuction.CNullToInt(dt.Rows[0][0]);
                if (dt.Columns.Count > 1)
                    rc.Summary = PublicFuction.CNullToStr(dt.Rows[0][1]);
            }
            return rc;
        }
    }
}
