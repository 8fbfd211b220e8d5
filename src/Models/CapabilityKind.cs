/*
 * Names one of three device capabilities: webcam, microphone or location.
 */
namespace TelneVia.Models;

public enum CapabilityKind
{
    Webcam,
    Microphone,
    Location,
}
