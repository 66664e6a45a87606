// Stand-in for the Windows Service Control Manager, which these machines lack: the members of
// System.ServiceProcess.ServiceController that UtilsFiles calls. It reads the services that
// stubs/node-windows keeps, one JSON file each ({ name, script, pid }), in the folder "services"
// under the local application data folder. A service is Running while its saved pid is alive.
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public class ServiceController
    {
        private string file;
        public string DisplayName { get; private set; }
        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "services");
            if (!Directory.Exists(folder)) return new ServiceController[0];
            return Directory.GetFiles(folder, "*.json").Select(f => { ServiceController service = new ServiceController { file = f }; service.Refresh(); return service; }).ToArray();
        }

        public void Refresh()
        {
            JObject service = JObject.Parse(File.ReadAllText(file));
            DisplayName = (string)service["name"];
            Status = isAlive((int)service["pid"]) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        private static bool isAlive(int pid)
        {
            try
            {
                return pid > 0 && !Process.GetProcessById(pid).HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
