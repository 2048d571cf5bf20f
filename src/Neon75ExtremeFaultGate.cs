namespace DeviceBattery
{
    /// <summary>
    /// There is one process-wide lease. Once tripped, faulted never clears, so Acquire fails until
    /// the process restarts.
    /// </summary>
    internal sealed class Neon75ExtremeFaultGate
    {
        bool faulted;
        bool owned;
        readonly object gate = new object();
        Neon75ExtremeFaultGate() { }
        public static readonly Neon75ExtremeFaultGate Shared = new Neon75ExtremeFaultGate();
        public bool Blocked { get { lock (gate) return faulted; } }
        public bool Acquire()
        {
            lock (gate)
            {
                if (faulted || owned) return false;
                owned = true;
                return true;
            }
        }
        public void Relinquish() { lock (gate) owned = false; }
        public void Trip() { lock (gate) faulted = true; }
    }
}
