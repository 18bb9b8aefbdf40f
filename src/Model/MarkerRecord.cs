/*
 * Holds a line number and text for a buffered marker or region, plus its file name.
 */
namespace Zalnovel.Model
{
    internal class MarkerRecord
    {
        public MarkerRecord(string fname,int l, string m)
        {
            Line = l;
            Message = m;
            FileName = fname;
        }

        public int Line { get; set; }
        public string Message { get; set; }
        public string FileName { get; set; }
    }
}
