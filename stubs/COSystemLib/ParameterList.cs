// Stand-in for the COSystemLib framework (not to be had here): the parameters of a database call.
using System.Collections.Generic;
using System.Data;

namespace COSystemLib
{
    public class ParameterList
    {
        internal readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();

        public void addParameter(string name, SqlDbType type, int size, object value)
        {
            Items.Add(new KeyValuePair<string, object>(name, value));
        }

        public void clareParameters()
        {
            Items.Clear();
        }
    }
}
