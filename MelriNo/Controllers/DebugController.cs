/*
 * Exposes POST endpoints under /Debug that call CMS and window-messaging code directly. One
 * encrypts a string with the configured CMS key and IV, one sends a window message, and one posts
 * a fill status notification. Each takes simple parameters, which [ApiController] binds from the
 * query string.
 */
using HardwareAccess.Domain.Enum;
using HardwareAccess.Exceptions;
using HardwareAccess.Utility;
using Microsoft.AspNetCore.Mvc;
using MelriNo.DataTransfer;
using MelriNo.DataTransfer.Enum;
using MelriNo.Services;

namespace MelriNo.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class DebugController : ControllerBase
    {
        private readonly MachineSettings _settings;
        private readonly CmsInteractionService _cmsService;

        public DebugController(MachineSettings settings, CmsInteractionService cmsService)
        {
            _settings = settings;
            _cmsService = cmsService;
        }

        [HttpPost("[action]")]
        public IActionResult TestMethod(string ipAddress)
        {
            var key = _settings.CmsSettings.Key;
            var iv = _settings.CmsSettings.IV;
            // Passes the configured key and IV explicitly, which are the same values
            // EncryptToBase64 falls back to when given null.
            return Ok(_cmsService.EncryptToBase64(ipAddress, key, iv));
        }

        [HttpPost("[action]")]
        public IActionResult SendWindowMessage(string windowTitle, WindowMessage message)
        {
            try
            {
                WindowMessagingUtility.SendWindowMessage(windowTitle, message);
                return Ok();
            }
            catch (SoftwareOperationException e)
            {
                // Only SoftwareOperationException becomes a 400 with its message; any other
                // exception propagates.
                return BadRequest(e.Message);
            }
        }

        [HttpPost("[action]")]
        public Task SendFillStatus(FillStatus fillStatus)
        {
            // There is no catch here, so a SoftwareOperationException from a rejected CMS request
            // leaves the action unhandled.
            return _cmsService.SendFillStatus(fillStatus);
        }
    }
}
