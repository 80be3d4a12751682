namespace Telbezo.Palplus.SampleLibrary
{
    using System;

    using Telbezo.Palplus.SampleLibrary.Implementation;

    /// <summary>
    /// A sample's execution log.
    /// </summary>
    public interface ILogger
    {
        /// <summary>Writes an information line.</summary>
        void Info(string message);

        /// <summary>Writes a warning line.</summary>
        void Warn(string message);

        /// <summary>Writes an error line.</summary>
        void Error(string message, Exception exception);
    }

    /// <summary>
    /// A stored execution log.
    /// </summary>
    public interface IExecutionLogData
    {
    }

    /// <summary>
    /// Publishes the machine's signal events.
    /// </summary>
    public interface ISignalEventPublisher
    {
        /// <summary>Raised for each signal.</summary>
        event EventHandler<SignalEventArgs> SignalEventOccured;
    }
}
