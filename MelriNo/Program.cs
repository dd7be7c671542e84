/*
 * Hosts the machine's web API. Main binds MachineSettings, registers it and its parts as
 * singletons, and adds development or production services, controllers behind the API-key scheme,
 * in-memory Hangfire and optional Swagger. It then schedules the status job, initializes the
 * hardware once and runs the host even if that initialization throws. StartScanServer reads the
 * _settings that Main stores, so it works only after Main has set them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Hangfire;
using MelriNo.DataTransfer;
using MelriNo.Jobs;
using MelriNo.Services;
using MelviTec;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace MelriNo
{
    public class Program
    {
        private const int ScanServerPort = 7575;
        private static MachineSettings _settings;

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);

            // Get returns null when the MachineSettings section is absent, and the registrations
            // below then fail, stopping startup.
            _settings = builder.Configuration.GetSection("MachineSettings").Get<MachineSettings>();
            // Each part is the same object held inside _settings, registered as its own singleton
            // so it can be injected alone.
            builder.Services.AddSingleton(_settings);
            builder.Services.AddSingleton(_settings.ApplicationPaths);
            builder.Services.AddSingleton(_settings.DeviceConfiguration);
            builder.Services.AddSingleton(_settings.ComPortSettings);
            builder.Services.AddSingleton<CmsInteractionService>();

            if (_settings.IsDevelopment)
                MelviTecUtility.AddServicesForDevelopment(builder.Services);
            else
                MelviTecUtility.AddServicesForProduction(builder.Services);

            builder.Services.AddControllers();
            builder.Services.AddAuthentication(ApiKeyAuthenticationHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationHandler.SchemeName, null);
            builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
            builder.Services.AddHangfireServer();
            if (_settings.ShowSwagger)
                builder.Services.AddSwaggerGen();

            var app = builder.Build();

            if (_settings.ShowSwagger)
            {
                app.UseSwagger();
                app.UseSwaggerUI();
            }

            // Authentication must run before authorization, which checks the user that the API-key
            // handler sets.
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllers();

            // The job name serves as the recurring-job id, so each start replaces the schedule
            // instead of adding another; with in-memory storage the schedule lasts only as long as
            // the process.
            app.Services.GetRequiredService<IRecurringJobManager>().AddOrUpdate<MachineStatusUpdateJobs>(
                nameof(MachineStatusUpdateJobs.StatusUpdateJob), job => job.StatusUpdateJob(), _settings.MachineStatusCron);

            try
            {
                // Main is synchronous, so this blocks. On failure the error is logged and the API
                // still starts, without working hardware.
                MelviTecUtility.InitializeServices(app.Services).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                app.Logger.LogError(e, "Could not initialize the kiosk hardware.");
            }

            app.Run();
        }

        /// <summary>
        /// Starts the scanning service unless a process of that name runs, and returns once it
        /// accepts connections or the wait runs out.
        /// </summary>
        public static void StartScanServer()
        {
            // A path such as Tools\ScanServer.exe gives the name ScanServer; any running process
            // of that name counts, wherever it was started from.
            var processName = Path.GetFileNameWithoutExtension(_settings.ScanServerPath);
            if (Process.GetProcessesByName(processName).Length == 0)
                Process.Start(_settings.ScanServerPath);

            // 50 tries with a 100 ms pause after each refused connect wait about five seconds.
            // When all fail the method returns the same way, so callers cannot tell whether the
            // server came up.
            for (var attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, ScanServerPort);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    /// <summary>
    /// Lets a request through when its X-Api-Key header equals MachineSettings.ApiKey.
    /// </summary>
    public class ApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "ApiKey";
        private const string HeaderName = "X-Api-Key";
        private readonly MachineSettings _settings;

        public ApiKeyAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
            UrlEncoder encoder, MachineSettings settings) : base(options, logger, encoder)
        {
            _settings = settings;
        }

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // A missing header or any other value fails; endpoints that do not require
            // authorization still run after a failure.
            if (!Request.Headers.TryGetValue(HeaderName, out var apiKey) || apiKey != _settings.ApiKey)
                return Task.FromResult(AuthenticateResult.Fail("Invalid API key."));

            // Every caller holding the key gets the same identity, named after the header.
            var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, HeaderName) }, SchemeName);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
        }
    }
}
