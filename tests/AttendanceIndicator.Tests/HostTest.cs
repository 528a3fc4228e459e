using System;
using System.IO;
using Host;
using Xunit;

// The host keeps one app at a time in static state, as a phone runs one copy of the app.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AttendanceIndicator.Tests
{
    /// <summary>
    /// Runs the app as the host joins it: started on a Properties file of its own, fed the host's
    /// commands, read from the screens the host prints.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string m_szProperties = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

        protected string Run(params string[] commands)
        {
            StringWriter output = new StringWriter();
            Program.Start(m_szProperties, output);
            foreach (string szCommand in commands)
            {
                Program.Command(szCommand);
            }
            Program.Quit();
            return output.ToString();
        }

        // The last screen shown.
        protected static string Last(string szOutput)
        {
            return szOutput.Substring(szOutput.LastIndexOf("==== tabs"));
        }

        public virtual void Dispose()
        {
            File.Delete(m_szProperties);
        }
    }
}
