/*
 * Runs a borderless WinForms installer whose user interface is a local web page in WebView2, and
 * which carries its real setup engine inside its own executable. The page sends JSON messages that
 * the form dispatches. An install request normalizes the chosen folder, extracts the embedded
 * engine to a temp cache after checking its SHA-256 hash, and runs it silently with command-line
 * switches. It then waits for the engine, checks the installed files and reports back by calling a
 * script function in the page. One flag blocks overlapping installs and closing the window while
 * the engine runs, and a --verify-package mode performs only the extraction and writes a JSON
 * result file.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Quametec.CashAudit.Installer;

internal static class Program
{
    /// <summary>
    /// With exactly two arguments and --verify-package first, Main extracts and checks the engine
    /// without any window. It writes {status, engine} or {status, message} JSON to the path in the
    /// second argument and sets exit code 1 on failure. Otherwise a named Local mutex keeps a
    /// second copy in the same session from opening; that later process just returns.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--verify-package")
        {
            try
            {
                var result = InstallerForm.VerifyPackageAsync().GetAwaiter().GetResult();
                File.WriteAllText(args[1], JsonSerializer.Serialize(new { status = "ok", engine = result }));
            }
            catch (Exception exception)
            {
                File.WriteAllText(args[1], JsonSerializer.Serialize(new { status = "error", message = exception.Message }));
                Environment.ExitCode = 1;
            }
            return;
        }

        // The mutex is disposed when Main returns, so the first instance holds it for the whole
        // life of the window.
        using var instanceMutex = new Mutex(true, @"Local\Quametec.CashAudit.Installer", out bool firstInstance);
        if (!firstInstance) return;
        try
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new InstallerForm());
        }
        catch (Exception exception)
        {
            // Startup failures are appended with a timestamp to a bootstrap log under
            // LocalApplicationData before the message box is shown.
            string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Quametec\CashAudit");
            Directory.CreateDirectory(logDirectory);
            File.AppendAllText(Path.Combine(logDirectory, "installer-bootstrap.log"), $"{DateTimeOffset.Now:O} {exception}{Environment.NewLine}");
            MessageBox.Show("No se ha podido abrir CashAudit Installer.\n\n" + exception.Message, "CashAudit Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

internal sealed class InstallerForm : Form
{
    private readonly WebView2 webView = new() { Dock = DockStyle.Fill };
    private readonly string baseDirectory = AppContext.BaseDirectory;
    private Process? engineProcess;
    private string? installedDirectory;
    /// <summary>
    /// 0 when idle and 1 while InstallAsync runs. It is set with Interlocked.CompareExchange and
    /// read with Volatile.Read, so FormClosing sees the current value.
    /// </summary>
    private int installInFlight;
    /// <summary>
    /// Tag that closes the trailer appended after the embedded engine. Its length is part of the
    /// trailer size and of every search offset below.
    /// </summary>
    private static readonly byte[] EngineMarker = Encoding.ASCII.GetBytes("XENOENGINEv1!!!!");

    public InstallerForm()
    {
        Text = "Quametec · Instalación de CashAudit";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new System.Drawing.Size(760, 500);
        ClientSize = new System.Drawing.Size(1180, 720);
        BackColor = System.Drawing.Color.FromArgb(247, 244, 239);
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Controls.Add(webView);

        // Sizing waits for Shown so the screen the form actually opens on is known, and WebView2
        // setup starts after that.
        Shown += async (_, _) =>
        {
            FitInsideWorkingArea();
            await InitializeAsync();
        };
        // While the engine runs, every close is refused, including those from the page's close and
        // launchAssistant messages, and the page is told with installBusy.
        FormClosing += (_, eventArgs) =>
        {
            if (Volatile.Read(ref installInFlight) != 0)
            {
                eventArgs.Cancel = true;
                _ = SendAsync(new { type = "installBusy" });
            }
        };
    }

    /// <summary>
    /// Used by the --verify-package path in Main, with the same cache folder as a real install.
    /// </summary>
    internal static Task<string> VerifyPackageAsync() => ExtractEngineAsync();

    /// <summary>
    /// Keeps the 1180x720 design size when it fits, leaving a 12-pixel margin on each side, and
    /// centres the window. Example: a 1366x728 working area gives 1342x704 available, so the window
    /// is 1180x704 at offset 93, 12. The available size never drops below MinimumSize, so on a
    /// small screen the window can overflow.
    /// </summary>
    private void FitInsideWorkingArea()
    {
        var workingArea = Screen.FromControl(this).WorkingArea;
        int availableWidth = Math.Max(MinimumSize.Width, workingArea.Width - 24);
        int availableHeight = Math.Max(MinimumSize.Height, workingArea.Height - 24);
        int width = Math.Min(1180, availableWidth);
        int height = Math.Min(720, availableHeight);
        Bounds = new System.Drawing.Rectangle(
            workingArea.Left + (workingArea.Width - width) / 2,
            workingArea.Top + (workingArea.Height - height) / 2,
            width,
            height
        );
    }

    /// <summary>
    /// Reads the install folder recorded under the Inno Setup uninstall key in HKLM. When the key
    /// or value is absent, it falls back to Program Files\Quametec\CashAudit.
    /// </summary>
    private static string InstalledPath()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{7E2B7B7E-5F6D-4D52-9B9A-CA58A8E8D321}_is1");
        return key?.GetValue("Inno Setup: App Path") as string ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Quametec", "CashAudit");
    }

    private async Task InitializeAsync()
    {
        try
        {
            // The result is discarded. The call throws when no WebView2 runtime is found, which
            // sends control to the catch and its message box.
            _ = CoreWebView2Environment.GetAvailableBrowserVersionString();
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Quametec\CashAuditInstaller\WebView2"));
            await webView.EnsureCoreWebView2Async(environment);
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            // Sent after every navigation, so a reloaded page gets the version and the default
            // install path again.
            webView.CoreWebView2.NavigationCompleted += async (_, _) => await SendAsync(new { type = "hostReady", appVersion = Application.ProductVersion, installPath = InstalledPath() });
            // Maps the virtual host to the ui folder beside the executable. The mapping is
            // registered before Source is set so the first navigation resolves.
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping("installer.cashaudit.local", Path.Combine(baseDirectory, "ui"), CoreWebView2HostResourceAccessKind.DenyCors);
            webView.Source = new Uri("https://installer.cashaudit.local/index.html");
        }
        catch (Exception exception)
        {
            MessageBox.Show("No se ha podido iniciar la interfaz de instalación de CashAudit. Comprueba que Microsoft Edge WebView2 Runtime está instalado.\n\n" + exception.Message, "CashAudit Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// This async void handler catches every exception, including the ArgumentException for an
    /// invalid folder, and forwards it as hostError instead of letting it reach the WinForms loop.
    /// Messages without a type, or with an unknown type, are ignored.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
    {
        try
        {
            using var document = JsonDocument.Parse(eventArgs.WebMessageAsJson);
            var root = document.RootElement;
            switch (root.TryGetProperty("type", out var type) ? type.GetString() : null)
            {
                case "minimize": WindowState = FormWindowState.Minimized; break;
                case "close": Close(); break;
                // Moves the borderless window: releasing capture and then sending WM_NCLBUTTONDOWN
                // with HTCAPTION makes Windows drag the window as if its title bar were pressed.
                case "drag": ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); break;
                case "browse": BrowseInstallDirectory(root); break;
                case "install": await InstallAsync(root); break;
                // Close runs right after the launch attempt. If an install is still running, the
                // FormClosing handler cancels it.
                case "launchAssistant": LaunchInstalledAssistant(); Close(); break;
            }
        }
        catch (Exception exception)
        {
            await SendAsync(new { type = "hostError", message = exception.Message });
        }
    }

    /// <summary>
    /// Opens the dialog on the page's current value when that folder exists, and on
    /// LocalApplicationData otherwise. A cancelled dialog sends nothing.
    /// </summary>
    private void BrowseInstallDirectory(JsonElement root)
    {
        string? current = root.TryGetProperty("current", out var value) ? value.GetString() : null;
        using var dialog = new FolderBrowserDialog
        {
            Description = "Selecciona la carpeta de instalación de CashAudit",
            SelectedPath = Directory.Exists(current) ? current : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _ = SendAsync(new { type = "directorySelected", value = NormalizeInstallDirectory(dialog.SelectedPath) });
    }

    /// <summary>
    /// Turns the requested folder into the path passed to the engine; empty input means the
    /// registry or default path. Quotes and line breaks are rejected because the result is wrapped
    /// in quotes inside /DIR on the engine command line, and relative paths are rejected too.
    /// </summary>
    private static string NormalizeInstallDirectory(string requestedPath)
    {
        string candidate = string.IsNullOrWhiteSpace(requestedPath) ? InstalledPath() : requestedPath.Trim();
        if (candidate.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0 || !Path.IsPathFullyQualified(candidate))
            throw new ArgumentException("La carpeta de instalación no es válida.");
        // Trailing separators are trimmed for the comparisons below, but the root is taken from
        // the untrimmed path. For D:\ the full path becomes D: and matches the trimmed root D:,
        // giving D:\Quametec\CashAudit.
        string untrimmedFullPath = Path.GetFullPath(candidate);
        string fullPath = untrimmedFullPath.TrimEnd(Path.DirectorySeparatorChar);
        string? root = Path.GetPathRoot(untrimmedFullPath);
        // A bare drive root such as C:\ gets a Quametec\CashAudit subfolder rather than installing
        // files at the root.
        if (!string.IsNullOrWhiteSpace(root) && fullPath.Equals(root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return Path.Combine(root, @"Quametec\CashAudit");
        // Choosing the user profile folder itself also gets the subfolder appended, compared
        // case-insensitively. Any other folder is returned as given, minus trailing separators.
        if (fullPath.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase))
            return Path.Combine(fullPath, @"Quametec\CashAudit");
        return fullPath;
    }

    /// <summary>
    /// A second install request while one is running returns without any message. The finally
    /// clears the flag even when the install throws.
    /// </summary>
    private async Task InstallAsync(JsonElement root)
    {
        if (Interlocked.CompareExchange(ref installInFlight, 1, 0) != 0)
            return;
        try { await InstallCoreAsync(root); }
        finally { Interlocked.Exchange(ref installInFlight, 0); }
    }

    private async Task InstallCoreAsync(JsonElement root)
    {
        // Recorded before the engine runs, so launchAssistant uses this folder rather than the
        // registry value.
        string installDirectory = NormalizeInstallDirectory(GetString(root, "installDirectory"));
        installedDirectory = installDirectory;
        // Engine switches: a silent run with no message boxes or restart, a task list that is
        // empty or holds desktopicon depending on the desktopIcon flag, the shared log path, and
        // the target folder. All are joined with spaces.
        var arguments = new List<string>
        {
            "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/SP-",
            "/TASKS=\"" + (GetBoolean(root, "desktopIcon") ? "desktopicon" : "") + "\"",
            "/LOG=\"" + GetInstallLogPath() + "\"", "/DIR=\"" + installDirectory + "\""
        };

        await SendAsync(new { type = "installStarted" });
        string engine;
        try
        {
            // An extraction failure ends the install with installFailed, and InstallAsync still
            // clears the flag.
            engine = await ExtractEngineAsync();
        }
        catch (Exception exception)
        {
            await SendAsync(new { type = "installFailed", message = "No se pudo preparar el motor de instalación. " + exception.Message });
            return;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = engine,
            Arguments = string.Join(' ', arguments),
            UseShellExecute = true,
            WorkingDirectory = baseDirectory
        };
        // A null result from Process.Start is reported to the page as a failure.
        engineProcess = Process.Start(startInfo);
        if (engineProcess is null)
        {
            await SendAsync(new { type = "installFailed", message = "Windows no pudo iniciar el motor de instalación." });
            return;
        }
        await engineProcess.WaitForExitAsync();
        int exitCode = engineProcess.ExitCode;
        engineProcess.Dispose();
        engineProcess = null;
        // Exit code 0 is not enough by itself: the main executable and the runtime folder must
        // also exist. A nonzero code is reported together with the most relevant log line.
        if (exitCode == 0)
        {
            var missing = ValidateInstalledFiles(installDirectory);
            if (missing.Count == 0)
                await SendAsync(new { type = "installCompleted" });
            else
                await SendAsync(new { type = "installFailed", message = "La copia ha quedado incompleta. Faltan: " + string.Join(", ", missing) + ". Consulta " + GetInstallLogPath() });
        }
        else
            await SendAsync(new { type = "installFailed", message = $"La instalación terminó con el código {exitCode}. {ReadInstallFailure()}" });
    }

    /// <summary>
    /// The cache folder sits under the temp path and is keyed by ProductVersion, so each version
    /// extracts to its own folder and a rerun overwrites the earlier copy.
    /// </summary>
    private static async Task<string> ExtractEngineAsync()
    {
        string cacheDirectory = Path.Combine(Path.GetTempPath(), @"Quametec\CashAuditInstaller", Application.ProductVersion);
        return await ExtractEngineAsync(Application.ExecutablePath, cacheDirectory);
    }

    /// <summary>
    /// The engine sits just before a trailer made of a 32-byte SHA-256 hash, an 8-byte
    /// little-endian engine length and the marker, and trailerEnd is where the marker ends.
    /// Example: with trailerEnd 1000 and a 16-byte marker, the length is at 976, the hash at 944,
    /// and a 600-byte engine starts at 344.
    /// </summary>
    private static async Task<string> ExtractEngineAsync(string sourcePath, string destinationDirectory)
    {
        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        int trailerSize = EngineMarker.Length + 8 + 32;
        if (source.Length <= trailerSize) throw new InvalidDataException("El instalador no contiene el motor CashAudit.");

        long trailerEnd = FindEngineTrailerEnd(source);
        source.Seek(trailerEnd - EngineMarker.Length - 8, SeekOrigin.Begin);
        byte[] lengthBytes = new byte[8];
        await source.ReadExactlyAsync(lengthBytes);
        long engineLength = BinaryPrimitives.ReadInt64LittleEndian(lengthBytes);
        // The length must be positive and leave room before the trailer, so engineOffset below
        // cannot be negative.
        if (engineLength <= 0 || engineLength > trailerEnd - trailerSize) throw new InvalidDataException("El tamaño del motor CashAudit no es válido.");

        source.Seek(trailerEnd - trailerSize, SeekOrigin.Begin);
        byte[] expectedHash = new byte[32];
        await source.ReadExactlyAsync(expectedHash);

        long engineOffset = trailerEnd - trailerSize - engineLength;
        source.Seek(engineOffset, SeekOrigin.Begin);
        Directory.CreateDirectory(destinationDirectory);
        string enginePath = Path.Combine(destinationDirectory, "CashAudit-Engine.exe");
        // Bytes go to a .partial file first, and the move to the final name happens only after the
        // hash matches. A truncated or mismatched copy therefore never replaces the engine path
        // here.
        string temporaryPath = enginePath + ".partial";
        using (var destination = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var buffer = new byte[1024 * 1024];
            long remaining = engineLength;
            while (remaining > 0)
            {
                // Reads at most 1 MiB or the bytes still owed, and hashes exactly the bytes that
                // were written.
                int read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)));
                if (read == 0) throw new EndOfStreamException("El motor CashAudit está truncado.");
                await destination.WriteAsync(buffer.AsMemory(0, read));
                hash.AppendData(buffer, 0, read);
                remaining -= read;
            }
            await destination.FlushAsync();
            if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), expectedHash))
                throw new InvalidDataException("La integridad del motor CashAudit no coincide.");
        }
        // Overwrites any engine left from an earlier run.
        File.Move(temporaryPath, enginePath, true);
        return enginePath;
    }

    /// <summary>
    /// Finds where the trailer ends. If the marker sits at the very end of the file, the file end
    /// is used. Otherwise the file must be a PE whose certificate table ends exactly at the file
    /// end. The trailer must then end just before that table, followed by 0 to 7 zero bytes that
    /// pad the table offset to a multiple of 8.
    /// </summary>
    private static long FindEngineTrailerEnd(FileStream source)
    {
        if (HasEngineMarkerAt(source, source.Length - EngineMarker.Length)) return source.Length;
        // Checks the DOS header signature at offset 0, then follows the offset stored at 0x3C to
        // the PE signature.
        if (source.Length < 64 || ReadUInt16At(source, 0) != 0x5A4D) throw new InvalidDataException("El paquete del instalador está incompleto.");
        uint peOffset = ReadUInt32At(source, 0x3C);
        if (peOffset > source.Length - 24 || ReadUInt32At(source, peOffset) != 0x00004550) throw new InvalidDataException("La cabecera PE del instalador no es válida.");

        ushort declaredOptionalHeaderSize = ReadUInt16At(source, peOffset + 20);
        long optionalHeaderOffset = peOffset + 24;
        if (optionalHeaderOffset > source.Length - declaredOptionalHeaderSize) throw new InvalidDataException("La cabecera PE del instalador está truncada.");
        ushort magic = ReadUInt16At(source, optionalHeaderOffset);
        // Data directories start 96 bytes into a PE32 optional header and 112 bytes into a PE32+
        // one.
        int dataDirectoryOffset = magic switch { 0x10B => 96, 0x20B => 112, _ => throw new InvalidDataException("El formato PE del instalador no es válido.") };
        // At least five 8-byte directory entries must fit, both in the declared header size and in
        // the count stored just before the directories, because the certificate table is entry 4,
        // 32 bytes in.
        if (declaredOptionalHeaderSize < dataDirectoryOffset + 40 || ReadUInt32At(source, optionalHeaderOffset + dataDirectoryOffset - 4) <= 4)
            throw new InvalidDataException("El instalador no contiene una tabla de firma válida.");

        long dataDirectory = optionalHeaderOffset + dataDirectoryOffset;
        long certificateEntry = dataDirectory + 32;
        uint certificateOffset = ReadUInt32At(source, certificateEntry);
        uint certificateSize = ReadUInt32At(source, certificateEntry + 4);
        if (certificateOffset <= EngineMarker.Length || certificateSize < 8 || certificateOffset % 8 != 0 || (long)certificateOffset + certificateSize != source.Length)
            throw new InvalidDataException("La tabla de firma del instalador no es válida.");

        // Example: with a certificate table at 4000 and the marker ending at 3997, padding 3
        // matches once bytes 3997 to 3999 are confirmed to be zero.
        for (int padding = 0; padding <= 7; padding++)
        {
            long candidate = certificateOffset - padding;
            if (candidate <= EngineMarker.Length || !HasEngineMarkerAt(source, candidate - EngineMarker.Length)) continue;
            source.Seek(candidate, SeekOrigin.Begin);
            for (int i = 0; i < padding; i++) if (source.ReadByte() != 0) throw new InvalidDataException("El relleno de la firma del instalador no es válido.");
            return candidate;
        }
        throw new InvalidDataException("El paquete del instalador está incompleto.");
    }

    /// <summary>
    /// Returns false instead of reading past either end of the file.
    /// </summary>
    private static bool HasEngineMarkerAt(FileStream source, long offset)
    {
        if (offset < 0 || offset > source.Length - EngineMarker.Length) return false;
        source.Seek(offset, SeekOrigin.Begin);
        Span<byte> bytes = stackalloc byte[EngineMarker.Length];
        source.ReadExactly(bytes);
        return bytes.SequenceEqual(EngineMarker);
    }

    /// <summary>
    /// Both readers move the shared stream position, so each caller seeks again before its next
    /// read.
    /// </summary>
    private static ushort ReadUInt16At(FileStream source, long offset)
    {
        source.Seek(offset, SeekOrigin.Begin); Span<byte> bytes = stackalloc byte[2]; source.ReadExactly(bytes); return BinaryPrimitives.ReadUInt16LittleEndian(bytes);
    }

    private static uint ReadUInt32At(FileStream source, long offset)
    {
        source.Seek(offset, SeekOrigin.Begin); Span<byte> bytes = stackalloc byte[4]; source.ReadExactly(bytes); return BinaryPrimitives.ReadUInt32LittleEndian(bytes);
    }

    /// <summary>
    /// Builds the detail for a nonzero exit code: the last line of the engine log that contains any
    /// of the listed phrases, or else a pointer to the log. The whole log is read before the
    /// backward search, and any failure falls back to the pointer.
    /// </summary>
    private static string ReadInstallFailure()
    {
        try
        {
            string log = GetInstallLogPath();
            if (!File.Exists(log)) return "Consulta " + log;
            string? line = File.ReadLines(log).Reverse().FirstOrDefault(value =>
                value.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("denied", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("código 5", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("PrepareToInstall", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("actualización se ha cancelado", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("no se pudo", StringComparison.OrdinalIgnoreCase)
            );
            return string.IsNullOrWhiteSpace(line) ? "Consulta " + log : line.Trim();
        }
        catch { return "Consulta " + GetInstallLogPath(); }
    }

    /// <summary>
    /// Checks for the main executable and the _internal runtime folder. Each missing item is listed
    /// under a readable label in the failure message.
    /// </summary>
    private static List<string> ValidateInstalledFiles(string directory)
    {
        var missing = new List<string>();
        if (!File.Exists(Path.Combine(directory, "CashAudit.exe"))) missing.Add("CashAudit.exe");
        if (!Directory.Exists(Path.Combine(directory, "_internal"))) missing.Add("runtime de CashAudit");
        return missing;
    }

    /// <summary>
    /// Creates the log folder on every call, so the engine can write there and ReadInstallFailure
    /// can name a path that exists.
    /// </summary>
    private static string GetInstallLogPath()
    {
        string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Quametec\CashAudit\logs");
        Directory.CreateDirectory(logDirectory);
        return Path.Combine(logDirectory, "installer.log");
    }

    /// <summary>
    /// Prefers the folder from this session's install, then the registry or default path. Does
    /// nothing when CashAudit.exe is not found there.
    /// </summary>
    private void LaunchInstalledAssistant()
    {
        string executable = Path.Combine(string.IsNullOrWhiteSpace(installedDirectory) ? InstalledPath() : installedDirectory, "CashAudit.exe");
        if (File.Exists(executable))
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
    }

    /// <summary>
    /// Does nothing until WebView2 is ready. The object is serialized to JSON and passed as a
    /// literal to window.cashauditInstaller.receive, and the optional call skips pages that have
    /// not defined that receiver.
    /// </summary>
    private Task SendAsync(object value)
    {
        if (webView.CoreWebView2 is null) return Task.CompletedTask;
        string json = JsonSerializer.Serialize(value);
        return webView.CoreWebView2.ExecuteScriptAsync($"window.cashauditInstaller?.receive({json});");
    }

    /// <summary>
    /// A missing or null property reads as an empty string, which NormalizeInstallDirectory turns
    /// into the default folder. A non-string value throws, and the page sees that as hostError.
    /// </summary>
    private static string GetString(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Only a JSON true counts. A missing property, false or any other kind of value reads as
    /// false.
    /// </summary>
    private static bool GetBoolean(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
