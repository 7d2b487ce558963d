namespace RecordKit.Internal.Input;

/// <summary>
/// In-memory ordered list of cursor observations sampled at frame timestamps
/// while recording. Thread-safe.
/// </summary>
internal sealed class CursorTimeline
{
    private readonly object _lock = new();
    private readonly List<Observation> _observations = new();

    public readonly struct Observation
    {
        public Observation(double timeSeconds, MappedPoint mapped, RKCursorType cursorType, RKInputModifier[] modifiers)
        {
            TimeSeconds = timeSeconds;
            NormX = mapped.NormX;
            NormY = mapped.NormY;
            Inside = mapped.Inside;
            CursorType = cursorType;
            Modifiers = modifiers;
        }

        /// <summary>Seconds since the first captured frame.</summary>
        public double TimeSeconds { get; }

        public double NormX { get; }
        public double NormY { get; }
        public bool Inside { get; }
        public RKCursorType CursorType { get; }
        public RKInputModifier[] Modifiers { get; }
    }

    private RKCursorType _lastType = (RKCursorType)(-1);
    private int _lastX = int.MinValue;
    private int _lastY = int.MinValue;

    public void Capture(double timeSeconds, int x, int y, MappedPoint mapped, RKCursorType cursorType, RKInputModifier[] modifiers)
    {
        lock (_lock)
        {
            // Suppress duplicates: if neither type nor pixel position changed,
            // skip silently. Only type changes are recorded as observations;
            // they can occur without a position change (e.g., drag-resize ends
            // with the cursor stationary).
            if (cursorType == _lastType && x == _lastX && y == _lastY)
                return;
            _lastX = x;
            _lastY = y;

            if (cursorType != _lastType)
            {
                _observations.Add(new Observation(timeSeconds, mapped, cursorType, modifiers));
                _lastType = cursorType;
            }
        }
    }

    public List<Observation> ObservationsBetween(double after, double untilIncluding)
    {
        lock (_lock)
        {
            var result = new List<Observation>();
            foreach (var obs in _observations)
            {
                if (obs.TimeSeconds > after && obs.TimeSeconds <= untilIncluding)
                    result.Add(obs);
            }
            return result;
        }
    }
}
