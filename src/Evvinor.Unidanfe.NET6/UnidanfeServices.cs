/*
 * Runs UniDANFe actions out of process. Each request is serialized to a uniquely named JSON file
 * in a temporary folder and handed to Evvinor.Unidanfe.Console.exe. For the Dfe action the file is
 * queued for a long-lived monitor process, one per folder, whose liveness is tracked through a
 * global named mutex. The caller may poll until the file disappears or an ".err" file appears.
 * Every other action starts the console per request, optionally captures its output, extracts a
 * tagged result and throws on a nonzero exit. Initialize must run first, and old temporary files
 * are purged at most hourly per folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Evvinor.Unidanfe.Configurations;
using Evvinor.Unidanfe.Enumerations;
using Evvinor.Unidanfe.Utility;

namespace Evvinor.Unidanfe
{
    [ComVisible(false)]
    public static class UnidanfeServices
    {
        private static readonly object tempCleanupLock = new object();
        /// <summary>
        /// Time of the last cleanup per temporary folder, keyed case-insensitively by path and
        /// accessed only under tempCleanupLock.
        /// </summary>
        private static readonly Dictionary<string, DateTime> tempCleanupUtcByDirectory = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept separate from Initialized because ConfigureService resets Initialized; this flag
        /// stops the resolver handler from being attached a second time.
        /// </summary>
        private static bool assemblyResolverRegistered;
        /// <summary>
        /// Per-stream cap of 1,048,576 characters on captured console output.
        /// </summary>
        private const int MaxProcessOutputChars = 1024 * 1024;

        /// <summary>
        /// Execute calls the Dfe path through these fields, so assigning them replaces how the
        /// monitor is started and awaited.
        /// </summary>
        internal static Action<string> EnsureConsoleMonitorStartedAction = EnsureConsoleMonitorStarted;
        internal static Action<string, string> WaitQueuedConsoleFileProcessedAction = WaitQueuedConsoleFileProcessed;

        public static bool Initialized { get; private set; }

        /// <summary>
        /// Registers the assembly resolver before EmbeddedAssembly.Load, so dependencies can be
        /// found while loading. Later calls do nothing until Initialized is reset.
        /// </summary>
        static void Initialize()
        {
            if (!Initialized)
            {
                if (!assemblyResolverRegistered)
                {
                    AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.AssemblyResolve;
                    assemblyResolverRegistered = true;
                }

                EmbeddedAssembly.Load();

                Initialized = true;
            }
        }

        private static void DeleteFileIfExists(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Runs at most once an hour per folder. For example, after a cleanup at 10:00, a call at
        /// 10:30 returns at once and one at 11:05 scans again. The timestamp is recorded before the
        /// scan, so a scan that fails still counts. Request files, their ".err" companions and
        /// inline "-dfe.xml" documents last written 24 hours or more ago are deleted. All errors
        /// are ignored.
        /// </summary>
        private static void TryCleanupOldTempFiles(string pastaTemp)
        {
            try
            {
                var utcNow = DateTime.UtcNow;
                lock (tempCleanupLock)
                {
                    if (tempCleanupUtcByDirectory.TryGetValue(pastaTemp, out var lastCleanupUtc) &&
                        (utcNow - lastCleanupUtc) < TimeSpan.FromHours(1))
                    {
                        return;
                    }

                    tempCleanupUtcByDirectory[pastaTemp] = utcNow;
                }

                var directory = new DirectoryInfo(pastaTemp);
                if (!directory.Exists)
                {
                    return;
                }

                var expiredBeforeUtc = utcNow.AddHours(-24);
                foreach (var file in directory.GetFiles("Evvinor.Unidanfe.Console_*.json")
                    .Concat(directory.GetFiles("Evvinor.Unidanfe.Console_*.json.err"))
                    .Concat(directory.GetFiles("*-dfe.xml")))
                {
                    if (file.LastWriteTimeUtc > expiredBeforeUtc)
                    {
                        continue;
                    }

                    DeleteFileIfExists(file.FullName);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps only the most recent MaxProcessOutputChars characters. For example, a builder at
        /// 1,048,570 characters receiving a 20-character line plus a two-character newline reaches
        /// 1,048,592, so its first 16 characters are removed and truncated is set.
        /// </summary>
        private static void AppendLimited(StringBuilder builder, string value, ref bool truncated)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            builder.AppendLine(value);
            if (builder.Length <= MaxProcessOutputChars)
            {
                return;
            }

            builder.Remove(0, builder.Length - MaxProcessOutputChars);
            truncated = true;
        }

        /// <summary>
        /// Builds the mutex name from a 64-bit FNV-1a hash of the normalized full path. The path is
        /// trimmed of a trailing separator and upper-cased, so "c:\x\tmp\" and "C:\X\TMP" share one
        /// monitor. The "Global\" prefix makes the name visible across sessions.
        /// </summary>
        private static string GetConsoleMonitorMutexName(string pastaTemp)
        {
            const ulong fnvOffset = 14695981039346656037;
            const ulong fnvPrime = 1099511628211;

            var hash = fnvOffset;
            var key = Path.GetFullPath(pastaTemp)
                .TrimEnd(Path.DirectorySeparatorChar)
                .ToUpperInvariant();
            foreach (var value in Encoding.UTF8.GetBytes(key))
            {
                hash ^= value;
                hash *= fnvPrime;
            }

            return $@"Global\Evvinor.Unidanfe.Console.Monitor.{hash:X16}";
        }

        /// <summary>
        /// A separate name, so launches can be serialized without touching the mutex that signals a
        /// running monitor.
        /// </summary>
        private static string GetConsoleMonitorStartMutexName(string pastaTemp) => GetConsoleMonitorMutexName(pastaTemp) + ".Start";

        /// <summary>
        /// The monitor counts as running when its mutex exists and cannot be taken immediately. If
        /// the mutex can be taken, it is released and the result is false. A missing mutex gives
        /// false, and so does any unexpected error. A mutex that exists but cannot be opened for
        /// lack of access counts as running.
        /// </summary>
        private static bool IsConsoleMonitorRunning(string pastaTemp)
        {
            Mutex mutex = null;
            try
            {
                mutex = Mutex.OpenExisting(GetConsoleMonitorMutexName(pastaTemp));
                if (mutex.WaitOne(0))
                {
                    mutex.ReleaseMutex();
                    return false;
                }

                return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (AbandonedMutexException)
            {
                // O monitor pode ter encerrado sem liberar a exclusão após terminar a fila.
                mutex.ReleaseMutex();
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                mutex?.Dispose();
            }
        }

        /// <summary>
        /// Checks, takes the start mutex for up to 10 seconds, then checks again, so concurrent
        /// callers launch at most one monitor. After launching, it polls 50 times at 100 ms, about
        /// 5 seconds, for the monitor mutex to appear. It returns silently whether or not the
        /// monitor came up, and also when the start mutex was not acquired in time.
        /// </summary>
        private static void EnsureConsoleMonitorStarted(string pastaTemp)
        {
            if (IsConsoleMonitorRunning(pastaTemp))
            {
                return;
            }

            using var startMutex = new Mutex(false, GetConsoleMonitorStartMutexName(pastaTemp));
            var acquired = false;

            try
            {
                acquired = startMutex.WaitOne(TimeSpan.FromSeconds(10));
                if (!acquired || IsConsoleMonitorRunning(pastaTemp))
                {
                    return;
                }

                var startInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    RedirectStandardInput = false,
                    RedirectStandardError = false,
                    RedirectStandardOutput = false,
                    CreateNoWindow = true,
                    FileName = Path.Combine(EmbeddedAssembly.CurrentDirectory, "Evvinor.Unidanfe.Console.exe"),
                    WorkingDirectory = EmbeddedAssembly.CurrentDirectory,
                    Arguments = $"--monitor \"{pastaTemp}\""
                };

                Process.Start(startInfo);

                for (var attempt = 0; attempt < 50; attempt++)
                {
                    if (IsConsoleMonitorRunning(pastaTemp))
                    {
                        return;
                    }

                    Thread.Sleep(100);
                }
            }
            finally
            {
                // ReleaseMutex may only be called by the owner, so it runs only when WaitOne
                // succeeded.
                if (acquired)
                {
                    try
                    {
                        startMutex.ReleaseMutex();
                    }
                    catch
                    {
                        // Mutex abandonado pelo processo cliente não pode interromper a DLL.
                    }
                }
            }
        }

        /// <summary>
        /// For example, "Evvinor.Unidanfe.Console_ab12.json" becomes
        /// "Evvinor.Unidanfe.Console_ab12.json.err", which the cleanup pattern also matches.
        /// </summary>
        private static string GetQueuedConsoleFileErrorName(string fileName) => $"{fileName}.err";

        /// <summary>
        /// Polls every 100 ms. The error file is checked before the request file, so a job that
        /// failed and had its JSON removed still throws with the ".err" contents, and that file is
        /// deleted first. The request file disappearing means success. After 2 hours the wait
        /// throws a timeout. Starting from DateTime.MinValue, the first loop checks the monitor at
        /// once, then every 5 seconds, restarting it if it is gone.
        /// </summary>
        private static void WaitQueuedConsoleFileProcessed(string fileName, string pastaTemp)
        {
            var errorFileName = GetQueuedConsoleFileErrorName(fileName);
            var startedAtUtc = DateTime.UtcNow;
            var lastMonitorStartAttemptUtc = DateTime.MinValue;

            while (true)
            {
                if (File.Exists(errorFileName))
                {
                    var erro = File.ReadAllText(errorFileName);
                    DeleteFileIfExists(errorFileName);
                    throw new Exceptions.UnidanfeException(erro);
                }

                if (!File.Exists(fileName))
                {
                    break;
                }

                if ((DateTime.UtcNow - startedAtUtc) > TimeSpan.FromHours(2))
                {
                    throw new Exceptions.UnidanfeException(
                        $"Tempo limite excedido aguardando o processamento do arquivo '{fileName}' pelo monitor do UniDANFe.");
                }

                if (DateTime.UtcNow >= lastMonitorStartAttemptUtc)
                {
                    lastMonitorStartAttemptUtc = DateTime.UtcNow.AddSeconds(5);

                    if (!IsConsoleMonitorRunning(pastaTemp))
                    {
                        EnsureConsoleMonitorStarted(pastaTemp);
                    }
                }

                Thread.Sleep(100);
            }
        }

        internal static void Execute(UnidanfeConfiguration configuration, AcoesDLL action) => Execute(configuration, action, out _);

        /// <summary>
        /// Steps run in order: initialize, stamp the action, move inline XML into a file so the
        /// JSON carries a path, resolve and purge the temporary folder, then write the request JSON
        /// omitting nulls. Any stale ".err" file for the new name is removed first so an old error
        /// is never reported. The caller's configuration is modified in place.
        /// </summary>
        internal static void Execute(UnidanfeConfiguration configuration, AcoesDLL action, out object result)
        {
            object retorno = null;
            result = null;
            Initialize();

            configuration.AcaoDLL = action;

            EnsureArquivoDFe(configuration);
            var pastaTemp = DefinirPastaTemp(configuration, EmbeddedAssembly.CurrentDirectory);
            TryCleanupOldTempFiles(pastaTemp);

            var arquivo = new FileInfo(Path.Combine(pastaTemp, $"Evvinor.Unidanfe.Console_{Guid.NewGuid():N}.json"));
            DeleteFileIfExists(GetQueuedConsoleFileErrorName(arquivo.FullName));

            File.WriteAllText(arquivo.FullName, JsonConvert.SerializeObject(configuration, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            }));

            // The Dfe path never produces a result value, so result stays null.
            if (action == AcoesDLL.Dfe)
            {
                EnsureConsoleMonitorStartedAction(pastaTemp);

                if (configuration.WaitProcess)
                {
                    WaitQueuedConsoleFileProcessedAction(arquivo.FullName, pastaTemp);
                }

                result = retorno;
                return;
            }

            // Arguments are the quoted JSON path and the lowercase action name; for example,
            // AcoesDLL.EmailExt becomes "emailext". Streams are redirected only when waiting,
            // since nothing would read them otherwise.
            var processStartInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                RedirectStandardInput = false,
                RedirectStandardError = configuration.WaitProcess,
                RedirectStandardOutput = configuration.WaitProcess,
                CreateNoWindow = true,
                FileName = Path.Combine(EmbeddedAssembly.CurrentDirectory, "Evvinor.Unidanfe.Console.exe"),
                WorkingDirectory = EmbeddedAssembly.CurrentDirectory,
                Arguments = $"\"{arquivo.FullName}\" {action.ToAction()}"
            };

            var output = "";
            var started = false;

            try
            {
                using var p = new Process();
                p.StartInfo = processStartInfo;

                if (configuration.WaitProcess)
                {
                    var errorBuilder = new StringBuilder();
                    var outputBuilder = new StringBuilder();
                    var errorTruncated = false;
                    var outputTruncated = false;
                    var errorLock = new object();
                    var outputLock = new object();
                    using var outputWaitHandle = new ManualResetEvent(false);
                    using var errorWaitHandle = new ManualResetEvent(false);

                    p.OutputDataReceived += (sender, e) =>
                    {
                        // A null Data marks the end of the stream. The wait handle lets the code
                        // below know all buffered lines have been delivered after the process
                        // exits.
                        if (e.Data == null)
                        {
                            outputWaitHandle.Set();
                            return;
                        }

                        lock (outputLock)
                        {
                            AppendLimited(outputBuilder, e.Data, ref outputTruncated);
                        }
                    };

                    p.ErrorDataReceived += (sender, e) =>
                    {
                        if (e.Data == null)
                        {
                            errorWaitHandle.Set();
                            return;
                        }

                        lock (errorLock)
                        {
                            AppendLimited(errorBuilder, e.Data, ref errorTruncated);
                        }
                    };

                    // Asynchronous reads begin only after Start. After WaitForExit, each
                    // end-of-stream signal gets up to 5 seconds so late lines are not lost.
                    started = p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    p.WaitForExit();
                    outputWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                    errorWaitHandle.WaitOne(TimeSpan.FromSeconds(5));

                    string error;
                    lock (errorLock)
                    {
                        error = errorBuilder.ToString();
                    }

                    string stdout;
                    lock (outputLock)
                    {
                        stdout = outputBuilder.ToString();
                    }
                    // The output has the form "ERROR: <stderr>" plus a newline plus "OUTPUT:
                    // <stdout>". Without stderr it is just "OUTPUT: <stdout>".
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        output = $"ERROR: {error}{Environment.NewLine}";
                    }

                    output = $"{output}OUTPUT: {stdout}";
                    if (errorTruncated || outputTruncated)
                    {
                        output += $"{Environment.NewLine}WARNING: Saída do processo limitada a {MaxProcessOutputChars} caracteres por stream.";
                    }
                    retorno = ExtractUnidanfeResult(output);

                    var exitCode = p.ExitCode;
                    // With no stderr and empty stdout the output is exactly "OUTPUT: " (8
                    // characters), so a nonzero exit code with no text at all does not throw. With
                    // stderr present, Substring(7) skips "ERROR: " and tests the error text.
                    if (exitCode != 0 && output.Length > 8 && !string.IsNullOrWhiteSpace(output.Substring(7)))
                    {
                        throw new Exceptions.UnidanfeException($"{output}{Environment.NewLine}ErrorCode:{exitCode}");
                    }
                }
                else
                {
                    // Fire and forget: the process is not observed, and the JSON file is left for
                    // the console to consume.
                    started = p.Start();
                }

                p.Close();
            }
            catch
            {
                // The request file is removed only when the process never started; once it is
                // running, the console may still be reading it. The exception is always rethrown.
                if (!started)
                {
                    DeleteFileIfExists(arquivo.FullName);
                }

                throw;
            }
            result = retorno;
        }

        /// <summary>
        /// Returns the text between the first opening tag and the next tag, trimmed of CR and LF.
        /// For example, "OUTPUT:
        /// &lt;UnidanfeResult&gt;\r\n&lt;info/&gt;\r\n&lt;/UnidanfeResult&gt;" yields
        /// "&lt;info/&gt;". Without an opening tag the result is null.
        /// </summary>
        private static object ExtractUnidanfeResult(string output)
        {
            if (string.IsNullOrWhiteSpace(output))
            {
                return null;
            }

            if (output.Contains("<UnidanfeResult>"))
            {
                return output
                    .Split(new[] { "<UnidanfeResult>", "</UnidanfeResult>" }, StringSplitOptions.None)
                    .Skip(1)
                    .FirstOrDefault()?
                    .Trim('\r', '\n') ?? "";
            }

            return null;
        }

        /// <summary>
        /// Text is treated as inline XML when it contains '&lt;' anywhere and '&gt;' past index 0.
        /// It is written to "&lt;guid&gt;-dfe.xml" in the temporary folder, and Arquivo becomes
        /// that path. If writing fails, Arquivo is left unchanged and no error surfaces.
        /// </summary>
        static void EnsureArquivoDFe(UnidanfeConfiguration configuration)
        {
            if (!string.IsNullOrEmpty(configuration.Arquivo) && configuration.Arquivo.IndexOf("<") >= 0 && configuration.Arquivo.IndexOf(">") > 0)
            {
                StreamWriter arquivoXML = null;

                try
                {
                    var pastaTemp = DefinirPastaTemp(configuration, Path.Combine(EmbeddedAssembly.CurrentDirectory, "Evvinor_EXE"));
                    var nomeArquivoXML = Path.Combine(pastaTemp, $"{Guid.NewGuid():N}-dfe.xml");
                    arquivoXML = File.CreateText(nomeArquivoXML);
                    arquivoXML.Write(configuration.Arquivo);
                    configuration.Arquivo = nomeArquivoXML;
                    return;
                }
                catch (Exception)
                {
                    return;
                }
                finally
                {
                    arquivoXML?.Close();
                }
            }
        }

        /// <summary>
        /// Example: with PastaConfiguracao "D:\cfg" the folder is "D:\cfg\tmp\evvinor.unidanfe". It
        /// is created if absent, intermediate folders included.
        /// </summary>
        static string DefinirPastaTemp(UnidanfeConfiguration configuration, string pastaAtual)
        {
            var pastaTemp = Path.Combine(
                string.IsNullOrWhiteSpace(configuration.PastaConfiguracao) ?
                    Path.Combine(EmbeddedAssembly.CurrentDirectory, "Evvinor_EXE") : configuration.PastaConfiguracao,
                "tmp", "evvinor.unidanfe");

            if (!Directory.Exists(pastaTemp))
            {
                Directory.CreateDirectory(pastaTemp);
            }

            return pastaTemp;
        }

        /// <summary>
        /// Resetting Initialized forces EmbeddedAssembly.Load to run again for the new directory.
        /// The resolver is not attached twice.
        /// </summary>
        public static void ConfigureService(string directory)
        {
            EmbeddedAssembly.CurrentDirectory = directory;
            Initialized = false;
            Initialize();
        }

        public static void Prepare()
        {
            Initialize();
        }

        /// <summary>
        /// An empty folder leaves PastaConfiguracao unset, so the default temporary folder is used.
        /// </summary>
        public static void DisparaEmail() => DisparaEmail("");

        public static void DisparaEmail(string pastaConfiguracao)
        {
            var configuration = new UnidanfeConfiguration();

            if (!string.IsNullOrWhiteSpace(pastaConfiguracao))
            {
                configuration.PastaConfiguracao = pastaConfiguracao;
            }

            Execute(configuration, AcoesDLL.Envia_Email);
        }

        public static void EnviarEmail(UnidanfeConfiguration configuration) => Execute(configuration, AcoesDLL.EmailExt);

        public static void Execute(UnidanfeConfiguration configuration) => Execute(configuration, AcoesDLL.Dfe);

        public static void ShowConfigurationScreen() => ShowConfigurationScreen("");

        public static void ShowConfigurationScreen(string pastaConfiguracao)
        {
            var configuration = new UnidanfeConfiguration();

            if (!string.IsNullOrWhiteSpace(pastaConfiguracao))
            {
                configuration.PastaConfiguracao = pastaConfiguracao;
            }

            Execute(configuration, AcoesDLL.Configurar);
        }

        public static void ShowEmailScreen(string pastaConfiguracao = "")
        {
            var configuration = new UnidanfeConfiguration();

            if (!string.IsNullOrWhiteSpace(pastaConfiguracao))
            {
                configuration.PastaConfiguracao = pastaConfiguracao;
            }

            Execute(configuration, AcoesDLL.Emails);
        }

        public static void ShowLicencaScreen(string pastaConfiguracao = "")
        {
            var configuration = new UnidanfeConfiguration();

            if (!string.IsNullOrWhiteSpace(pastaConfiguracao))
            {
                configuration.PastaConfiguracao = pastaConfiguracao;
            }

            Execute(configuration, AcoesDLL.Licencas);
        }

        /// <summary>
        /// Obtém as contas de email cadastradas
        /// </summary>
        public static List<Shared.Model.Information.ContaEmail> GetEmailAccounts()
        {
            var configuration = new UnidanfeConfiguration
            {
                AcaoDLL = AcoesDLL.InfoContasEmail
            };

            Execute(configuration, AcoesDLL.InfoContasEmail, out var result);

            // A missing result becomes "", which the implicit Info conversion turns into an Info
            // with an empty account list, not an exception.
            Shared.Model.Information.Info informacoes = result?.ToString() ?? "";

            return informacoes?.ContasEmail;
        }

        /// <summary>
        /// Changes the caller's configuration in place, as Execute does.
        /// </summary>
        public static void ManutencaoContaEmail(UnidanfeConfiguration configuration)
        {
            configuration.AcaoDLL = AcoesDLL.ContaEmail;
            Execute(configuration, AcoesDLL.ContaEmail);
        }
    }
}
