namespace Telbezo.Palplus.SampleLibrary
{
    using System;

    /// <summary>
    /// Raised when a sample changes its state.
    /// </summary>
    public delegate void SampleStateChangedHandler(ISample sample, SampleState oldState, SampleState newState, DateTime timestamp);

    /// <summary>
    /// Called in stepwise mode before an activity; the sample waits until the step is confirmed.
    /// </summary>
    public delegate void OnSampleWaitsForActivityConfirmation();
}
