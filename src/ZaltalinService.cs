/*
 * Runs as a Windows service whose start and stop requests are forwarded to SelreTra's static Start
 * and Stop methods.
 */
using System.ServiceProcess;
namespace com.bratanix
{
    public class ZaltalinService : ServiceBase
    {
        public static void Main()
        {
            ServiceBase.Run(new ZaltalinService());
        }

        protected override void OnStart(string[] args)
        {
            SelreTra.Start();
        }

        protected override void OnStop()
        {
            SelreTra.Stop();
        }
    }

}
