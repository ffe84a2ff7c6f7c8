/*
 * Contract for a printer destination that sends raw bytes asynchronously or runs a probe that
 * yields a bool.
 */
namespace LanlaRo.Hardware;

public interface IPrinterTarget
{
    Task WriteBytesAsync(byte[] data);
    Task<bool> ProbeAsync();
}
