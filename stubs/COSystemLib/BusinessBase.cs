// Stand-in for the COSystemLib framework (not to be had here): base class of the business classes.
namespace COSystemLib
{
    public class BusinessBase
    {
        protected readonly string TableName;

        public BusinessBase(string tableName)
        {
            TableName = tableName;
        }
    }
}
