// Stands in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware): with the CPU enabled the
// computer lists one CPU, named as the OS names the processor, with a package temperature sensor
// whose Value is read from the OS where it can be (Linux thermal zones) and stays null otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu }

    public enum SensorType { Temperature }

    public class Sensor
    {
        public SensorType SensorType { get; internal set; }
        public float? Value { get; internal set; }
    }

    public class Hardware
    {
        private readonly Sensor package = new Sensor { SensorType = SensorType.Temperature };

        internal Hardware()
        {
            Sensors = new[] { package };
            Name = ReadName();
        }

        public HardwareType HardwareType => HardwareType.Cpu;
        public string Name { get; }
        public Hardware[] SubHardware { get; } = new Hardware[0];
        public Sensor[] Sensors { get; }

        public void Update() => package.Value = ReadTemperature();

        private static string ReadName()
        {
            try
            {
                var fromRegistry = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string;
                if (!string.IsNullOrWhiteSpace(fromRegistry)) return fromRegistry.Trim();
                var line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
                if (line != null) return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch { }
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "CPU";
        }

        // Millidegrees from the first readable thermal zone, preferring the x86 package zone.
        private static float? ReadTemperature()
        {
            try
            {
                const string root = "/sys/class/thermal";
                if (!Directory.Exists(root)) return null;
                var zones = Directory.GetDirectories(root, "thermal_zone*")
                    .OrderBy(z => File.Exists(Path.Combine(z, "type")) && File.ReadAllText(Path.Combine(z, "type")).Trim() == "x86_pkg_temp" ? 0 : 1);
                foreach (var zone in zones)
                    if (int.TryParse(File.ReadAllText(Path.Combine(zone, "temp")).Trim(), out int milli))
                        return milli / 1000f;
            }
            catch { }
            return null;
        }
    }

    public class Computer
    {
        private readonly List<Hardware> hardware = new List<Hardware>();

        public bool IsCpuEnabled { get; set; }

        public IList<Hardware> Hardware => hardware;

        public void Open()
        {
            hardware.Clear();
            if (IsCpuEnabled) hardware.Add(new Hardware());
        }

        public void Close() => hardware.Clear();
    }
}
