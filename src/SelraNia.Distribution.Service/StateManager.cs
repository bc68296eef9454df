namespace SelraNia.Distribution.Service
{
    using System;
    using System.IO;

    /// <summary>
    /// The service's state, kept in a file beside the exe. While the service runs the file says the last
    /// shutdown was not normal, so that a crash is reported at the next start; Current holds what the file said.
    /// </summary>
    internal class StateManager
    {
        private static readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelraNia.Distribution.Service.state");

        public static StateManager Instance { get; } = new StateManager();

        public ServiceState Current { get; } = new ServiceState();

        private StateManager()
        {
            if (File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                Current.NormalShutdown = bool.Parse(lines[0]);
                Current.RemindersQueryTime = new DateTime(long.Parse(lines[1]));
            }
            Write(false);
        }

        public void Save()
        {
            Write(Current.NormalShutdown);
        }

        private void Write(bool normalShutdown)
        {
            File.WriteAllLines(path, new[] { normalShutdown.ToString(), Current.RemindersQueryTime.Ticks.ToString() });
        }
    }

    internal class ServiceState
    {
        public bool NormalShutdown { get; set; } = true;
        public DateTime RemindersQueryTime { get; set; }
    }
}
