/*
 * Body posted to the CMS "machine-code" endpoint, serialized as sender_hash and machine_code.
 */
namespace MelriNo.DataTransfer
{
    public class MachineStatus
    {
        public string? SenderHash { get; set; } = null;
        public string? MachineCode { get; set; } = null;
    }
}
