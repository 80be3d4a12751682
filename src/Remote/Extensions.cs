/*
 * Turns a SampleState enum value into the matching sample status object and applies it through the
 * sample's ChangeStatus call. The one extension method builds a new status object on every call
 * and passes the sample itself to that object's constructor.
 */
namespace Telbezo.Palplus.Scheduler.Remote
{
    using System;
    using Telbezo.Palplus.SampleLibrary;
    using Telbezo.Palplus.SampleLibrary.SampleStatus;

    /// <summary>Defines the Extensions class, which provides extensions to Scheduler Libraries.</summary>
    internal static class Extensions
    {
        /// <summary>Sets the sample's state.</summary>
        /// <param name="sample">The sample.</param>
        /// <param name="state">The state.</param>
        public static void SetSampleState(this ISample sample, SampleState state)
        {
            // Each handled state maps one-to-one to the status class of the same name. For
            // example, Queued constructs a SampleQueued and hands it to ChangeStatus.
            switch (state)
            {
                case SampleState.Created:
                    sample.ChangeStatus(new SampleCreated(sample));
                    break;
                
                case SampleState.Queued:
                    sample.ChangeStatus(new SampleQueued(sample));
                    break;
                
                case SampleState.Parsed:
                    sample.ChangeStatus(new SampleParsed(sample));
                    break;
                
                case SampleState.Running:
                    sample.ChangeStatus(new SampleRunning(sample));
                    break;
                
                case SampleState.Done:
                    sample.ChangeStatus(new SampleDone(sample));
                    break;
                
                case SampleState.Refused:
                    sample.ChangeStatus(new SampleRefused(sample));
                    break;
                
                case SampleState.Deleted:
                    sample.ChangeStatus(new SampleDeleted(sample));
                    break;
                
                case SampleState.Aborted:
                    sample.ChangeStatus(new SampleAborted(sample));
                    break;
                
                case SampleState.Error:
                    sample.ChangeStatus(new SampleError(sample));
                    break;
                
                default:
                    // Any value outside the nine handled states, such as an integer cast to
                    // SampleState, throws before ChangeStatus is called. This method then leaves
                    // the sample's status untouched.
                    throw new ArgumentOutOfRangeException("state");
            }
        }
    }
}
