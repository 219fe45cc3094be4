namespace Alratra.Hub.Core.Store;

/// <summary>Progress of a store install: 0..1 across download + extraction, plus a short label.</summary>
public sealed record InstallProgress(double Fraction, string Text);
