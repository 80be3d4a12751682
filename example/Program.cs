using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Machine;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.Scheduler;

namespace Telbezo.Palplus.Example
{
    /// <summary>
    /// The host's part: builds the stand-in machine, starts the scheduler, runs the samples of a method script, stops.
    /// Usage: example &lt;script&gt; &lt;sample ids...&gt; [--overlapped]
    /// </summary>
    internal static class Program
    {
        private const string Role = "GC1";
        private const string CdsDescription = "Example CDS";
        private const int LogAttempts = 50;

        /// <summary>
        /// A sample counts as done once its latest reported state is any of these; only Finished
        /// counts as success in the exit code.
        /// </summary>
        private static readonly SampleState[] FinalStates =
        {
            SampleState.Finished, SampleState.Aborted, SampleState.Error, SampleState.Crashed,
            SampleState.Refused, SampleState.Deleted, SampleState.Invalid, SampleState.Fault
        };

        private static int Main(string[] args)
        {
            // The flag may appear anywhere; what remains is the script path followed by the ids,
            // e.g. "m.txt A --overlapped B" gives script m.txt, ids A and B, overlapped true.
            var overlapped = args.Contains("--overlapped");
            var positional = args.Where(a => a != "--overlapped").ToList();
            // At least a script and one sample id are needed; exit code 2 marks a usage error,
            // apart from the 1 used for failed runs.
            if (positional.Count < 2)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- <script> <sample ids...> [--overlapped]");
                return 2;
            }

            var scriptText = File.ReadAllText(positional[0]);
            var sampleIds = positional.Skip(1).ToList();

            var machine = StandInMachine.Create(Role);
            var host = new SchedulerHost(machine.DataService, machine.ExecutionService, machine.StatusService,
                                         machine.ControlService, machine.MaintenanceService, machine.LocalService);
            var clientId = Guid.NewGuid();
            machine.OpenCdsClientSession(clientId, Role, CdsDescription);
            // All three service views are casts of the same host.Service object.
            var administration = (ISchedulerAdministrationService)host.Service;
            var creation = (ISampleCreationService)host.Service;
            var execution = (ISampleExecutionService)host.Service;
            var client = clientId.ToString();

            var states = new Dictionary<string, SampleState>();
            var allFinal = new ManualResetEvent(false);
            // Subscribed before the scheduler starts and before execution, so that the first state
            // change of every sample reaches the dictionary.
            execution.SampleStateChanged += (sender, e) =>
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1}: {2}{3}",
                    e.Timestamp, e.SampleId, e.NewState, string.IsNullOrEmpty(e.InvalidReason) ? string.Empty : " (" + e.InvalidReason + ")"));
                lock (states)
                {
                    states[e.SampleId] = e.NewState;
                    // Rechecked on every change, so the event is set only when each requested id
                    // has a final state; an id never reported keeps Main waiting.
                    if (sampleIds.All(id => states.ContainsKey(id) && FinalStates.Contains(states[id])))
                    {
                        allFinal.Set();
                    }
                }
            };

            host.Scheduler.Start();
            try
            {
                // A refused lock ends the run with code 1 before any sample exists; the finally
                // block still stops the scheduler.
                if (!administration.Lock(client, CdsDescription))
                {
                    Console.Error.WriteLine("The scheduler could not be locked.");
                    return 1;
                }

                var method = creation.CreateMethod(EntryPoint(scriptText), scriptText);
                var samples = sampleIds.Select(id => administration.CreateSample(id, new SampleDescription(method))).ToList();
                execution.ExecuteSamples(client, samples, overlapped);
                // Waits without a timeout, until the handler has seen all ids final.
                allFinal.WaitOne();

                foreach (var sampleId in sampleIds)
                {
                    PrintExecutionLog(execution, client, sampleId);
                }

                administration.Unlock(client);
                // Any final state other than Finished, such as Aborted or Refused, gives exit code
                // 1.
                return sampleIds.All(id => states[id] == SampleState.Finished) ? 0 : 1;
            }
            finally
            {
                host.Scheduler.Stop();
            }
        }

        private static string EntryPoint(string scriptText)
        {
            // Finds the first trimmed line starting with "procedure " and takes the name before
            // any parenthesis: "  procedure Main(x)\r" gives "Main" and "procedure Run" gives
            // "Run". Trimming also removes the carriage return left by splitting CRLF text on
            // '\n'.
            var line = scriptText.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("procedure ", StringComparison.Ordinal));
            if (line == null)
            {
                throw new InvalidDataException("The script has no procedure.");
            }

            return line.Substring("procedure ".Length).Split('(')[0].Trim();
        }

        /// <summary>
        /// The log file is written just after the final state is reported, so its absence is retried for a few seconds.
        /// </summary>
        private static void PrintExecutionLog(ISampleExecutionService execution, string client, string sampleId)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "--- execution log of {0} ---", sampleId));
            // Tries at most LogAttempts times, 100 ms apart: 50 × 100 ms is about five seconds.
            // After the last failure it prints the error and goes on with the next sample. Only
            // PalException is retried; any other exception ends Main.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    using (var reader = new StreamReader(execution.GetExecutionLog(client, sampleId)))
                    {
                        Console.WriteLine(reader.ReadToEnd());
                    }

                    return;
                }
                catch (PalException exception)
                {
                    if (attempt == LogAttempts)
                    {
                        Console.WriteLine(exception.Message);
                        return;
                    }

                    Thread.Sleep(100);
                }
            }
        }
    }
}
