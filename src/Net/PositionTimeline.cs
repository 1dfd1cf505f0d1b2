namespace Multibonk.Net
{
    /// <summary>
    /// Remote-actor state interpolated on the local render timeline.
    /// </summary>
    internal sealed class PositionTimeline
    {
        internal readonly struct Sample
        {
            public readonly float Time;
            public readonly float X, Y, Z;

            public Sample(float time, float x, float y, float z)
            {
                Time = time;
                X = x;
                Y = y;
                Z = z;
            }
        }

        private readonly System.Collections.Generic.List<Sample> _samples = new System.Collections.Generic.List<Sample>(32);
        private readonly float _snapDistanceSquared;

        /// <summary>Number of retained position samples.</summary>
        internal int Count => _samples.Count;

        internal PositionTimeline(float snapDistance)
        {
            // Stored squared to avoid a square root per sample; a snap distance of 5 gives 25.
            _snapDistanceSquared = snapDistance * snapDistance;
        }

        /// <summary>Adds one timestamped remote position. Non-finite components are ignored.</summary>
        internal void Add(float time, float x, float y, float z)
        {
            if (!(Finite(time) && Finite(x) && Finite(y) && Finite(z))) return;
            if (_samples.Count > 0)
            {
                var previous = _samples[_samples.Count - 1];
                // Out-of-order samples are dropped, so stored times stay non-decreasing.
                if (time < previous.Time) return;
                float dx = x - previous.X;
                float dy = y - previous.Y;
                float dz = z - previous.Z;
                // A jump past the snap distance discards history so the actor snaps instead of
                // gliding. With distance 5, a move of (3,4,0) squares to 25 and is kept, while
                // (3,4,1) squares to 26 and clears.
                if (dx * dx + dy * dy + dz * dz > _snapDistanceSquared)
                {
                    _samples.Clear();
                }
                else if (time == previous.Time)
                {
                    // Equal local timestamps are not a meaningful interpolation span. Keep the
                    // most recent equal-time position rather than retaining an impossible pair.
                    _samples.RemoveAt(_samples.Count - 1);
                }
            }

            // Keeps at most 32 samples by dropping the oldest, matching the initial capacity.
            if (_samples.Count == 32) _samples.RemoveAt(0);
            _samples.Add(new Sample(time, x, y, z));
        }

        /// <summary>
        /// Evaluates the bounded timeline. It never extrapolates past the newest sample after a
        /// silent interval; the newest position is returned instead.
        /// </summary>
        internal bool TrySample(float time, out Sample result)
        {
            result = default;
            if (_samples.Count == 0 || !Finite(time)) return false;

            // Discards samples whose successor is already at or before the requested time, keeping
            // at least two. Because this mutates the list, an earlier time asked later clamps to
            // the first remaining sample.
            while (_samples.Count > 2 && _samples[1].Time <= time)
                _samples.RemoveAt(0);

            Sample first = _samples[0];
            if (time <= first.Time)
            {
                result = first;
                return true;
            }

            Sample last = _samples[_samples.Count - 1];
            if (time >= last.Time)
            {
                result = last;
                return true;
            }

            // Stored times are strictly increasing, so the denominator is never zero. For a at 1.0
            // with X=0, b at 1.5 with X=10 and time 1.2, t is 0.4 and X is 4.
            for (int i = 1; i < _samples.Count; i++)
            {
                Sample b = _samples[i];
                if (b.Time < time) continue;
                Sample a = _samples[i - 1];
                float denominator = b.Time - a.Time;
                float t = (time - a.Time) / denominator;
                result = new Sample(
                    time,
                    a.X + (b.X - a.X) * t,
                    a.Y + (b.Y - a.Y) * t,
                    a.Z + (b.Z - a.Z) * t);
                return true;
            }

            return false;
        }

        private static bool Finite(float x)
        {
            return !float.IsNaN(x) && !float.IsInfinity(x);
        }
    }
}
