/*
 * Immutable record of a fact's text, source, URL and verification date.
 */
namespace TelneVia.Services;

public sealed record EngineFact(string Text, string Source, string Url, DateOnly VerifiedOn);
