namespace Telbezo.Palplus.SampleLibrary.SampleStatus
{
    using System;
    using System.Linq;

    /// <summary>
    /// Base of the status classes. Enqueue queues a created sample; Abort ends a sample that has not run
    /// (a queued sample outside any batch, i.e. in the local sample list, is deleted), asks a running one
    /// to abort and leaves an ended one alone.
    /// </summary>
    public abstract class SampleStatusBase : ISampleStatus
    {
        /// <summary>
        /// Creates the status of a sample.
        /// </summary>
        protected SampleStatusBase(ISample sample)
        {
            if (sample == null)
            {
                throw new ArgumentNullException("sample");
            }
            this.Sample = sample;
        }

        /// <summary>The sample.</summary>
        protected ISample Sample { get; private set; }

        /// <summary>The state this status stands for.</summary>
        public abstract SampleState State { get; }

        /// <summary>
        /// Created: moves to Queued. Otherwise nothing.
        /// </summary>
        public virtual void Enqueue()
        {
            if (this.Sample.State == SampleState.Created)
            {
                this.Sample.ChangeStatus(new SampleQueued(this.Sample));
            }
        }

        /// <summary>
        /// Ends the sample as described on the class.
        /// </summary>
        public virtual void Abort()
        {
            var state = this.Sample.State;
            if (state.IsFinal() || state == SampleState.Aborting)
            {
                return;
            }

            switch (state)
            {
                case SampleState.Running:
                case SampleState.RunningTherapy:
                case SampleState.WaitingForLid:
                case SampleState.Skipping:
                    this.Sample.RequestAbort();
                    return;
                case SampleState.Queued:
                    var batch = this.Sample.Batch;
                    if (batch == null || batch.Samples == null || !batch.Samples.Contains(this.Sample))
                    {
                        this.Sample.ChangeStatus(new SampleDeleted(this.Sample));
                        return;
                    }
                    break;
            }

            this.Sample.ChangeStatus(new SampleAborted(this.Sample));
        }

        /// <summary>
        /// The status object for a state.
        /// </summary>
        public static ISampleStatus For(ISample sample, SampleState state)
        {
            switch (state)
            {
                case SampleState.Created: return new SampleCreated(sample);
                case SampleState.Queued: return new SampleQueued(sample);
                case SampleState.Parsed: return new SampleParsed(sample);
                case SampleState.Running: return new SampleRunning(sample);
                case SampleState.Finished: return new SampleDone(sample);
                case SampleState.Refused: return new SampleRefused(sample);
                case SampleState.Deleted: return new SampleDeleted(sample);
                case SampleState.Aborted: return new SampleAborted(sample);
                case SampleState.Error: return new SampleError(sample);
                default: return new SampleInState(sample, state);
            }
        }
    }

    /// <summary>Created.</summary>
    public class SampleCreated : SampleStatusBase
    {
        /// <summary>Creates the status.</summary>
        public SampleCreated(ISample sample) : base(sample) { }

        /// <summary>Created.</summary>
        public override SampleState State { get { return SampleState.Created; } }
    }

    /// <summary>Queued.</summary>
    public class SampleQueued : SampleStatusBase
    {
        /// <summary>Creates the status.</summary>
        public SampleQueued(ISample sample) : base(sample) { }

        /// <summary>Queued.</summary>
        public override SampleState State { get { return SampleState.Queued; } }
    }

    /// <summary>Parsed.</summary>
    public class SampleParsed : SampleStatusBase
    {
        /// <summary>Creates the status.</summary>
        public SampleParsed(ISample sample) : base(sample) { }

        /// <summary>Parsed.</summary>
        public override SampleState State { get { return SampleState.Parsed; } }
    }

    /// <summary>Running.</summary>
    public class SampleRunning : SampleStatusBase
    {
        /// <summary>Creates the status.</summary>
        public SampleRunning(ISample sample) : base(sample) { }

        /// <summary>Running.</summary>
        public override SampleState State { get { return SampleState.Running; } }
    }

    /// <summary>Done (= Finished).</summary>
    public class SampleDone : SampleStatusBase
    {
        /// <summary>Creates the status.</summary>
        public SampleDone(ISample sample) : base(sample) { }

        /// <summary>Done.</summary>
        public override SampleState State { get { return SampleState.Done; } }
    }

    /// <summary>Refused.</summary>
    public class SampleRefused : SampleStatusBase
    {
        /// <summary>Creates the status.</summary>
        public SampleRefused(ISample sample) : base(sample) { }

        /// <summary>Refused.</summary>
        public override SampleState State { get { return SampleState.Refused; } }
    }

    /// <summary>Deleted.</summary>
    public class SampleDeleted : SampleStatusBase
    {
        /// <summary>Creates the status.</summary>
        public SampleDeleted(ISample sample) : base(sample) { }

        /// <summary>Deleted.</summary>
        public override SampleState State { get { return SampleState.Deleted; } }
    }

    /// <summary>Aborted.</summary>
    public class SampleAborted : SampleStatusBase
    {
        /// <summary>Creates the status.</summary>
        public SampleAborted(ISample sample) : base(sample) { }

        /// <summary>Aborted.</summary>
        public override SampleState State { get { return SampleState.Aborted; } }
    }

    /// <summary>Error.</summary>
    public class SampleError : SampleStatusBase
    {
        /// <summary>Creates the status.</summary>
        public SampleError(ISample sample) : base(sample) { }

        /// <summary>Error.</summary>
        public override SampleState State { get { return SampleState.Error; } }
    }

    /// <summary>A state without a status class of its own (Aborting, Crashed, Invalid, ...).</summary>
    internal class SampleInState : SampleStatusBase
    {
        private readonly SampleState state;

        public SampleInState(ISample sample, SampleState state) : base(sample)
        {
            this.state = state;
        }

        public override SampleState State { get { return this.state; } }
    }
}
