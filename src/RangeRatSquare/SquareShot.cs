namespace RangeRatSquare;

/// <summary>One shot as the Square measured it; Raw is the packet in hex.</summary>
public sealed record SquareShot(bool Putt, double SpeedMps, double LaunchDeg, double DirectionDeg, double SpinRpm, double SpinAxisDeg, string Raw);
