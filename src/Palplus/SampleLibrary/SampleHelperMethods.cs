namespace Telbezo.Palplus.SampleLibrary
{
    /// <summary>
    /// Helpers on sample states.
    /// </summary>
    public static class SampleHelperMethods
    {
        /// <summary>
        /// True for the states a sample does not leave: Finished, Aborted, Error, Crashed, Refused, Deleted, Invalid, Fault.
        /// </summary>
        public static bool IsFinal(this SampleState state)
        {
            switch (state)
            {
                case SampleState.Finished:
                case SampleState.Aborted:
                case SampleState.Error:
                case SampleState.Crashed:
                case SampleState.Refused:
                case SampleState.Deleted:
                case SampleState.Invalid:
                case SampleState.Fault:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for internal states that clients are not told about.
        /// </summary>
        public static bool OmitNotification(SampleState state)
        {
            switch (state)
            {
                case SampleState.Accepted:
                case SampleState.Selected:
                case SampleState.Examined:
                case SampleState.WaitingForResource:
                case SampleState.Skipping:
                case SampleState.RunningTherapy:
                case SampleState.WaitingForLid:
                    return true;
                default:
                    return false;
            }
        }
    }
}
