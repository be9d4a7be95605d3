/*
 * Runs Service1 through its Init method when interactive, otherwise under the Windows service
 * control manager.
 */
using System.ServiceProcess;
namespace ZensaVio {
	internal static class Program {
		static void Main() {
			if(System.Environment.UserInteractive) {
				var s = new Service1();
				s.Init();
			} else {
				ServiceBase.Run(new ServiceBase[] { new Service1() });
			}
		}
	}
}
