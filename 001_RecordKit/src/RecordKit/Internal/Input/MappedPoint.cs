namespace RecordKit.Internal.Input;

internal readonly record struct MappedPoint(double NormX, double NormY, bool Inside);
