// Stand-in for the Windows service control manager's ServiceController, which Mono does not
// implement on Linux. It keeps each service's state in a small file per name in a folder under the
// temp path, so that every process sees the same state; a service it has no state for is Stopped.
// It starts and stops nothing itself. Compiled into MyWindowsService, DOMUpdate and DOMAgentService
// when not building on Windows.
using System;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private string stateFile;

        public ServiceController(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "ServiceController");
            Directory.CreateDirectory(folder);
            stateFile = Path.Combine(folder, name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                return File.Exists(stateFile) && File.ReadAllText(stateFile) == "Running" ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            File.WriteAllText(stateFile, "Running");
        }

        public void Stop()
        {
            File.WriteAllText(stateFile, "Stopped");
        }

        public void Refresh()
        {
        }

        public void Dispose()
        {
        }
    }
}
