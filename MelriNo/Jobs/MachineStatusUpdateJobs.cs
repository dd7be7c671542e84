/*
 * Hangfire job that logs and then sends the machine status to the CMS. A failed send throws out of
 * StatusUpdateJob, which is what makes Hangfire retry it.
 */
using Hangfire;
using Microsoft.Extensions.Logging;
using MelriNo.Services;

namespace MelriNo.Jobs
{
    class MachineStatusUpdateJobs
    {
        private readonly ILogger<MachineStatusUpdateJobs> _logger;
        private readonly CmsInteractionService _cmsService;

        public MachineStatusUpdateJobs(ILogger<MachineStatusUpdateJobs> logger, CmsInteractionService cmsService)
        {
            _logger = logger;
            _cmsService = cmsService;
        }

        /// <summary>
        /// Up to three retries, waiting 60 seconds, then one hour, then four hours.
        /// </summary>
        [AutomaticRetry(DelaysInSeconds =  new int[] { 60, 3600, 14400 }, Attempts = 3)]
        public async Task StatusUpdateJob()
        {
            _logger.LogInformation("Sending status update");
            await _cmsService.SendMachineStatus();
        }
    }
}
