// Stand-in for the maker's COM log sink (Exclaimer.FreeThreadedUIHelper), which can't be had here:
// it writes each line with its level to standard error.
using System;

namespace Exclaimer
{
    public interface IUIHelper
    {
        void LogLine(int level, string line);
    }

    public class FreeThreadedUIHelper : IUIHelper
    {
        public void LogLine(int level, string line)
        {
            Console.Error.WriteLine("{0} {1}", level, line);
        }
    }

    public class FreeThreadedUIHelperClass : FreeThreadedUIHelper
    {
    }
}
