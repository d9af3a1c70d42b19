// Stand-in for the COSystemLib framework (not to be had here): the result code of a database call.
namespace COSystemLib
{
    public class ReturnCode
    {
        public int Code { get; set; }
        public string Summary { get; set; }
    }
}
