// Stand-in for the batch job BATCHVKVV of the WPF report program; WPF isn't rebuilt here, so it
// only says on the console that it ran.
using System;

namespace WPFExcelReport
{
    public class BATCHVKVV
    {
        public BATCHVKVV(object owner, object data, string key)
        {
        }

        public void Execute(object parameter)
        {
            Console.WriteLine("BATCHVKVV ran at {0}", DateTime.Now);
        }
    }
}
