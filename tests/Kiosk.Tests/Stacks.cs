/*
 * Starts, waits for and tears down the outside processes the tests run against, and gathers
 * helpers they share. Repo finds the repository root, makes temporary folders, starts programs
 * without LD_PRELOAD, reads logs that other processes keep open, writes the board state file and
 * polls for conditions. ServiceStack runs the service in its own run folder, waits for MachineCode
 * to answer, posts requests that return JSON, and kills the process tree on disposal.
 * HardwareFixture instead wires the device services inside the test process, against a socat pty
 * pair.
 */
using System.Diagnostics;
using System.Text.Json;
using HardwareAccess.Domain;
using MelviTec;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kiosk.Tests
{
    public static class Repo
    {
        /// <summary>
        /// Sent as the X-Api-Key header by every ServiceStack client. It must match the key the
        /// service is configured with.
        /// </summary>
        public const string ApiKey = "kiosk-local-api-key";
        public static readonly string Root = FindRoot();
        public static readonly string StandIns = Path.Combine(Root, "stubs");

        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            // Walks up from the test binaries until Kiosk.sln appears. If it never does,
            // GetDirectoryName returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "Kiosk.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Each call creates a new, uniquely named folder under the temp directory, and its user
        /// deletes it.
        /// </summary>
        public static string NewFolder() => Directory.CreateTempSubdirectory("kiosk-").FullName;

        /// <summary>
        /// The built executable of a project under stubs, named after its folder.
        /// </summary>
        public static string StandIn(string name) => Path.Combine(StandIns, name, "bin", "Debug", "net10.0", name);

        /// <summary>
        /// Starts a program with the test process's shim taken out of its environment.
        /// </summary>
        public static Process Start(string file, IEnumerable<string> args, IDictionary<string, string> env = null, string workDir = null)
        {
            // An empty WorkingDirectory means the child starts in the current directory.
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = workDir ?? "" };
            // Removes the shim the test process carries, so child programs do not load it.
            info.Environment.Remove("LD_PRELOAD");
            foreach (var (key, value) in env ?? new Dictionary<string, string>())
                info.Environment[key] = value;
            return Process.Start(info);
        }

        public static string ReadShared(string path)
        {
            // A log that has not been created yet reads as empty text, so offset arithmetic starts
            // at 0.
            if (!File.Exists(path)) return "";
            // FileShare.ReadWrite allows opening while the writing process still holds the file
            // open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// The board stand-in's state file: paper and presence sensors, depth (null: an older board
        /// without a depth counter).
        /// </summary>
        public static void WriteBoardState(string folder, int[] paper, int[] presence, int? depth) =>
            File.WriteAllText(Path.Combine(folder, "board-state.json"), JsonSerializer.Serialize(new
            {
                paper = paper ?? new int[4], presence = presence ?? new int[3], pageCounter = 0, depth
            }));

        public static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            // The condition is checked before any sleep, so one that is already true returns at
            // once. Otherwise it polls every 200 ms and throws TimeoutException once the limit
            // passes.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// A MelriNo service in a child process, called over HTTP with the API key.
    /// </summary>
    public abstract class ServiceStack : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the folder exists before the
        /// process is started in it.
        /// </summary>
        public readonly string RunDir = Repo.NewFolder();
        public readonly HttpClient Client;
        private readonly Process _process;

        protected ServiceStack(int port, string file, IEnumerable<string> args, Dictionary<string, string> env)
        {
            // The process starts with RunDir as its working directory, so files it writes relative
            // to that directory are what BoardLog and CmsLog read.
            _process = Repo.Start(file, args, env, RunDir);
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(120) };
            Client.DefaultRequestHeaders.Add("X-Api-Key", Repo.ApiKey);
            // A process that has exited makes the condition false, so the wait runs to its 120 s
            // timeout and then throws.
            Repo.WaitFor(() => !_process.HasExited && IsUp(), 120, "the service to start");
        }

        private bool IsUp()
        {
            try
            {
                // .Result wraps connection failures and client timeouts in AggregateException,
                // which counts as not up yet. Other exceptions propagate.
                return Client.GetAsync("Machine/MachineCode").Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public async Task<JsonElement> Post(string path, HttpContent content = null)
        {
            var response = await Client.PostAsync(path, content);
            var text = await response.Content.ReadAsStringAsync();
            // An empty body gives a default JsonElement (ValueKind Undefined) rather than a parse
            // error.
            return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
        }

        public void Dispose()
        {
            // Kills the whole tree, so processes started by the launched program end too.
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
            Directory.Delete(RunDir, true);
        }
    }

    /// <summary>
    /// The service in production mode against the stand-ins, started as a user does: stubs/start.sh.
    /// </summary>
    public class ProductionStack : ServiceStack
    {
        /// <summary>
        /// start.sh runs with RunDir as its working directory, so "." places its run files there.
        /// The status cron fires every minute for StatusJob_SendsTheMachineCode.
        /// </summary>
        public ProductionStack() : base(5000, "bash", new[] { Path.Combine(Repo.StandIns, "start.sh") }, new Dictionary<string, string>
        {
            ["KIOSK_SKIP_BUILD"] = "1",
            ["KIOSK_RUN_DIR"] = ".",
            ["MachineSettings__MachineStatusCron"] = "* * * * *"
        })
        {
        }

        public string Feeder => Path.Combine(RunDir, "feeder");
        public string BoardLog() => Repo.ReadShared(Path.Combine(RunDir, "board.log"));
        public string CmsLog() => Repo.ReadShared(Path.Combine(RunDir, "cms.log"));

        /// <summary>
        /// Depth defaults to 10 and sensors to all zero, the state every test starts from.
        /// </summary>
        public void SetBoard(int[] paper = null, int[] presence = null, int? depth = 10) =>
            Repo.WriteBoardState(RunDir, paper, presence, depth);
    }

    /// <summary>
    /// A second production stack, for the jobs that hold its service or cut off its board.
    /// </summary>
    public class IsolatedStack : ProductionStack
    {
    }

    /// <summary>
    /// The service in development mode, as README's dotnet run starts it.
    /// </summary>
    public class DevelopmentStack : ServiceStack
    {
        /// <summary>
        /// The service's build output folder, also passed as its content root.
        /// </summary>
        public static readonly string ServiceDir = Path.Combine(Repo.Root, "MelriNo", "bin", "Debug", "net10.0-windows");

        /// <summary>
        /// Listens on 5001 in development mode and points the scan server path at the built
        /// ScanServer program.
        /// </summary>
        public DevelopmentStack() : base(5001, Path.Combine(ServiceDir, "MelriNo"),
            new[] { "--contentRoot", ServiceDir, "--urls", "http://127.0.0.1:5001" },
            new Dictionary<string, string>
            {
                ["MachineSettings__IsDevelopment"] = "true",
                ["MachineSettings__ScanServerPath"] = Repo.StandIn("ScanServer")
            })
        {
        }
    }

    /// <summary>
    /// IMelviTec in the test process as MelviTecUtility.AddServicesForProduction joins it, on its own
    /// board (socat pair + stubs/Board) and scanning service. The test process carries the
    /// modem-line shim (Kiosk.Tests.runsettings), so the board reset works on the pty.
    /// </summary>
    public class HardwareFixture : IDisposable
    {
        public readonly string Folder = Repo.NewFolder();
        public readonly ServiceProvider Services;
        public readonly IMelviTec MelviTec;
        private readonly List<Process> _processes = new();

        public HardwareFixture()
        {
            // socat links two connected ptys: board-tty for the board program and service-tty for
            // the services.
            _processes.Add(Repo.Start("socat", new[] { $"pty,raw,echo=0,link={Folder}/board-tty", $"pty,raw,echo=0,link={Folder}/service-tty" }));
            // service-tty is the second link socat makes; once it exists, both ends can be opened.
            Repo.WaitFor(() => File.Exists(Path.Combine(Folder, "service-tty")), 10, "socat");
            // bash -c receives the program and its arguments as $0 to $2, and redirects output to
            // board.log in Folder. exec makes the bash process become the board program, so Kill
            // in Dispose stops the board itself.
            _processes.Add(Repo.Start("bash", new[] { "-c", "exec \"$0\" \"$1\" \"$2\" > board.log", Repo.StandIn("Board"), "board-tty", "board-state.json" }, null, Folder));
            Directory.CreateDirectory(Feeder);
            // The scanning program takes its feeder folder from SCANNER_FEEDER, the same folder
            // the tests write sheets into.
            _processes.Add(Repo.Start(Repo.StandIn("ScanServer"), Array.Empty<string>(), new Dictionary<string, string> { ["SCANNER_FEEDER"] = Feeder }));
            // The state file must exist before the services are initialised.
            SetBoard();

            var services = new ServiceCollection();
            services.AddLogging();
            services.AddSingleton(new ComPortSettings { MicroControllerCom = Path.Combine(Folder, "service-tty"), PosCom = "ECR" });
            services.AddSingleton(new ApplicationPaths(Folder));
            // Three checks one second apart are the debounce that ProximityPresence_IsDebounced
            // relies on.
            services.AddSingleton(new DeviceConfiguration { ProximityMinimumChecks = 3, ProximityCheckInterval = TimeSpan.FromSeconds(1) });
            MelviTecUtility.AddServicesForProduction(services);
            Services = services.BuildServiceProvider();
            // A constructor cannot await, so initialisation blocks here until it completes.
            MelviTecUtility.InitializeServices(Services).GetAwaiter().GetResult();
            MelviTec = Services.GetRequiredService<IMelviTec>();
        }

        public string Feeder => Path.Combine(Folder, "feeder");
        public string BoardLog() => Repo.ReadShared(Path.Combine(Folder, "board.log"));

        public void SetBoard(int[] paper = null, int[] presence = null, int? depth = 10) =>
            Repo.WriteBoardState(Folder, paper, presence, depth);

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                // Kill without the tree is enough here: exec made the bash process the board
                // program itself, and socat and ScanServer are started directly.
                process.Kill();
                process.WaitForExit();
            }
            // Runs after every process has exited, since socat's pty links and board.log live in
            // this folder.
            Directory.Delete(Folder, true);
        }
    }
}
