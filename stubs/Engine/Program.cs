// Stand-in for the CashAudit install engine (a silent setup package of the installed program, which
// can't be had here). It takes the switches the installer passes, copies itself into /DIR as
// CashAudit.exe beside an _internal folder, records the folder in the uninstall key and logs to /LOG.
// Started as the installed CashAudit.exe, it stands in for the installed program.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

internal static class Program
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7E2B7B7E-5F6D-4D52-9B9A-CA58A8E8D321}_is1";

    private static int Main(string[] args)
    {
        string self = typeof(Program).Assembly.Location;
        if (Path.GetFileName(self).Equals("CashAudit.exe", StringComparison.OrdinalIgnoreCase))
        {
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(self)!, "CashAudit.log"), $"{DateTimeOffset.Now:O} CashAudit iniciado{Environment.NewLine}");
            return 0;
        }

        string Switch(string name) => args.Where(a => a.StartsWith("/" + name + "=", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.Substring(name.Length + 2)).LastOrDefault() ?? "";
        string log = Switch("LOG"), directory = Switch("DIR"), tasks = Switch("TASKS");
        if (log.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log))!);
            File.WriteAllText(log, $"Instalando CashAudit con: {string.Join(" ", args)}{Environment.NewLine}");
        }
        void Log(string line) { if (log.Length > 0) File.AppendAllText(log, line + Environment.NewLine); }
        try
        {
            if (directory.Length == 0) throw new ArgumentException("falta /DIR");
            Log($"Tareas: {(tasks.Length > 0 ? tasks : "ninguna")}");
            Directory.CreateDirectory(directory);
            File.Copy(self, Path.Combine(directory, "CashAudit.exe"), true);
            Directory.CreateDirectory(Path.Combine(directory, "_internal"));
            Log($"Instalado CashAudit.exe en {directory}");
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
                key.SetValue("Inno Setup: App Path", directory);
            Log("Instalación completada");
            return 0;
        }
        catch (Exception exception)
        {
            Log("Error: " + exception.Message);
            return 4;
        }
    }
}
