/*
 * Says how a CPU temperature read ended; the default value is NotRead.
 */
namespace TelneVia.Models;

public enum CpuTempStatus
{
    NotRead,
    NoSensor,
    NotCpuTemperature,
    Measured,
}
