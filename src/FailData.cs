/*
 * Holds one queued service call and its failure message.
 */
namespace AttendanceIndicator
{
    public class FailData
    {
        public string function = "";
        public string error = "";
    }
}
