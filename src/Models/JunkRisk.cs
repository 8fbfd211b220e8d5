namespace TelneVia.Models;

/// <summary>Risk grade.</summary>
public enum JunkRisk { Safe, Caution }
