/*
 * Prepares a sample for execution by wiring scheduler services into its context and turning its
 * script into a runnable script. DoProcess sets the controller and machine access, builds an
 * execution logger and a visitor environment, then generates the script from a plain-text or
 * encrypted source. An encrypted source is decrypted through the machine layer once and cached by
 * method hash. Method parameters and sample-list parameters are merged, with sample-list values
 * winning, and each value is turned into a quantity or machine object path where needed. A
 * PalException during generation refuses the sample and stops the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using NLog;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Base.Units;
using Telbezo.Palplus.Scheduler.Exceptions;
using Telbezo.Palplus.Scheduler.Implementation;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.Implementation;
using Telbezo.Palplus.SampleLibrary.Resources;
using Telbezo.Palplus.SampleLibrary.Resources.FileSystem;
using Telbezo.Palplus.SampleLibrary.ScriptInterpreter;
using Telbezo.Palplus.SampleLibrary.Visitors;

namespace Telbezo.Palplus.Scheduler.Execution
{
    class PrepareOneSample : SampleProcessor
    {
        private readonly string clientId;
        private readonly ISchedulerController schedulerController;
        private readonly IMachineLayerAccess machineLayerAccess;
        private readonly ISchedulerSettings schedulerSettings;
        private readonly SchedulerConfiguration schedulerConfiguration;
        private readonly ISignalEventPublisher signalEventPublisher;
        private readonly IEnumerable<IOverlappingResource> availableOverlappingResources;


        public PrepareOneSample(
            string clientId, 
            ISchedulerController schedulerController, 
            IMachineLayerAccess machineLayerAccess,
            SchedulerConfiguration schedulerConfiguration, 
            ISchedulerSettings schedulerSettings,
            ISignalEventPublisher signalEventPublisher)
        {
            this.clientId = clientId;
            this.schedulerController = schedulerController;
            this.machineLayerAccess = machineLayerAccess;
            this.schedulerSettings = schedulerSettings;
            this.schedulerConfiguration = schedulerConfiguration;
            this.signalEventPublisher = signalEventPublisher;
            // Cast is deferred, so each element is checked against IOverlappingResource only when
            // the sequence is enumerated.
            availableOverlappingResources = schedulerController.ResourceAccess.GetOverlappingTargets().Cast<IOverlappingResource>();
        }

        protected override void CheckPreconditions(ISample sample)
        {
            // Checked before DoProcess: the method hash later keys the script cache, and the
            // method name goes into the execution logger.
            if (sample.Script == null)
                throw new InvalidOperationException("Sample.Script not set.");
            if (string.IsNullOrEmpty(sample.Script.MethodName) || string.IsNullOrEmpty(sample.Script.MethodHash))
                throw new PalSchedulerException("Sample.Script MethodName/MethodHash not set.");
        }
        
        protected override bool DoProcess(ISample sample)
        {
            // Debug entries go into the execution log only when the setting is on and the source
            // is not encrypted.
            bool enableDebugInExecLog = (!(sample.Script.Source is EncryptedScriptSource) && schedulerSettings.EnableDebugInExecutionLog);

            sample.Context.SchedulerController = schedulerController;
            sample.Context.MachineLayerAccess = machineLayerAccess;

            sample.Context.ExecutionLogger = new SampleExecutionMemoryLogger(500, clientId, sample.SampleId,
                sample.Script.MethodName, schedulerConfiguration.ExecutionLogStorageDirectory,
                schedulerConfiguration.ExecutionLogStoreCount, schedulerConfiguration.ExecutionLogExceptionDetails, enableDebugInExecLog);

            // The environment is built before the script is generated, so it is present on the
            // context even when generation fails and the sample is refused.
            sample.Context.Environment = new VisitorEnvironment(sample.Context.ErrorLogger)
            {
                SampleId = sample.SampleId,
                ClientId = sample.Context.ClientId,
                ScriptParameters = sample.Script.SampleListParameters,
                ExecutionLogger = sample.Context.ExecutionLogger,
                ErrorReactionStrategy = sample.Context.GetErrorReactionStrategy(),
                AvailableOverlappingResources = availableOverlappingResources,
                ClientDataSystem = schedulerController.ResourceAccess.GetDataSystem(sample.Context.ClientId),
                MachineAccess = machineLayerAccess,
                ActivityScheduler = new ActivityScheduler(machineLayerAccess, signalEventPublisher)
            };

            try
            {
                string generatedScript = string.Empty;
                // The source type selects the overload; the encrypted one decrypts first and then
                // hands the text to the shared private generator.
                if (sample.Script.Source is PlainTextScriptSource)
                {
                    generatedScript = GenerateScript(sample.Script.Source as PlainTextScriptSource, sample);
                }
                else if (sample.Script.Source is EncryptedScriptSource)
                {
                    generatedScript = GenerateScript(sample.Script.Source as EncryptedScriptSource, sample);
                }
                else if (sample.Script.Source == null)
                {
                    throw new PalInvalidOperationException("script source may not be null.");
                }
                // to be used in any further processing...
                ((SampleScript)sample.Script).PlainTextScript = generatedScript;

                return true;
            }
            catch (PalException e)
            {
                // A PalException raised while generating is logged with its message and added to
                // the sample's error log, and the sample is refused; returning false stops the
                // processor chain.
                logger.ErrorException(string.Format("Could not generate script of Sample.{0}: {1}", sample.SampleId, e.Message), e);
                sample.Context.ErrorLogger.AddErrorFromException(e, "resolving sample-script");
                sample.Refuse(string.Format("Could not generate script of Sample.{0}: {1}", sample.SampleId, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Generate a runable script based on a plain text script and TTScheduler-Api
        /// </summary>
        /// <param name="scriptSource">Plain text script.</param>
        /// <param name="sample">The sample (Script and ID)</param>
        /// <returns>Runable script (in plain text!)</returns>
        protected string GenerateScript(PlainTextScriptSource scriptSource, ISample sample)
        {
            return GenerateScript(scriptSource.Data, sample);
        }

        /// <summary>
        /// Generate a runable script based on an encrypted script and TTScheduler-Api
        /// </summary>
        /// <param name="scriptSource">Encrypted script.</param>
        /// <param name="sample">The sample (Script and ID)</param>
        /// <returns>Runable script (in plain text!)</returns>
        protected string GenerateScript(EncryptedScriptSource scriptSource, ISample sample)
        {
            string decryptedData;
            try
            {
                // Decrypts only when no plain text is held yet; later calls reuse DecryptedData
                // and skip both the decryption and the cache update.
                if (string.IsNullOrEmpty(scriptSource.DecryptedData))
                {
                    // decrypt private data
                    var decryptedBytes = machineLayerAccess.DecryptData(scriptSource.Data);
                    decryptedData = Encoding.UTF8.GetString(decryptedBytes, 0, decryptedBytes.Length);
                    scriptSource.DecryptedData = decryptedData;

                    // The plain text is kept on the source and stored in the sample's script cache
                    // under the method hash.
                    sample.Context.ScriptCache.AddOrUpdate(sample.Script.MethodHash, scriptSource.DecryptedData);

                }
            }
            catch (Exception e)
            {
                // Any failure while decrypting, decoding or caching is rethrown as one exception
                // type, with the original as inner exception.
                throw new PalOperationFailedException("Failed to decrypt script.", e);
            }

            // resolve inner script
            return GenerateScript(scriptSource.DecryptedData, sample);
        }

        private string GenerateScript(string sourceCode, ISample sample)
        {
            // An empty or null script text, including an empty decrypted result, is rejected
            // before any parameter is read.
            if (string.IsNullOrEmpty(sourceCode))
            {
                throw new PalSchedulerException(string.Format("Cannot process sample '{0}' with empty script.", sample.SampleId));
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>();

            // primary parameters
            foreach (var parameter in sample.Script.MethodParameters)
            {
                var name = parameter.Name;
                object value = GetParameterValue(parameter);
                // Add throws ArgumentException if two method parameters share a name.
                parameters.Add(name, value);
            }
            // job parameters
            foreach (var parameter in sample.Script.SampleListParameters)
            {
                var name = parameter.Name;
                object value = GetParameterValue(parameter);
                // Sample-list parameters override method parameters of the same name: a method
                // value of 5 and a sample-list value of 10 for one name give 10.
                if (parameters.ContainsKey(name))
                {
                    parameters[name] = value;
                }
                else
                {
                    parameters.Add(name, value);
                }
            }

            // The merged parameters, entry point and return type go to the script factory, whose
            // runnable text DoProcess stores on the script.
            return ScriptFactory.GenerateRunnableScript(sample.SampleId, sourceCode, sample.Script.Source.EntryPoint,
                parameters, sample.Script.ReturnValueType);
        }

        private object GetParameterValue(IScriptParameter parameter)
        {
            // Values that have no unit and are not machine object references pass through
            // unchanged.
            object value = parameter.Value;

            if (parameter.HasUnit)
            {
                // Unit-bearing values are unboxed as double, so the stored value has to be a boxed
                // double, and are wrapped with their unit.
                value = new Quantity((double)parameter.Value, parameter.Unit);
            }
            else if (parameter.Value is MachineObjectReference)
            {
                var mor = value as MachineObjectReference;
                try
                {
                    var path = machineLayerAccess.GetMachineObjectPath(mor);
                    // For objects whose description has the ITool capability, only the last path
                    // segment is kept, so a path a, b, c becomes just c.
                    if (machineLayerAccess.GetMachineObjectDescription(mor.DescriptionName).HasCapability("ITool"))
                    {
                        // this seems to happen only for ITools!
                        path = new List<string> { path.Last() };
                    }

                    value = MachineObjectPath.FromPath(path);
                }
                catch (PalException e)
                {
                    // Machine-layer failures become a scheduler exception naming the parameter and
                    // the object, formatted with the invariant culture.
                    throw new PalSchedulerException(string.Format(CultureInfo.InvariantCulture,
                        "Invalid script parameter '{0}={1}': {2}", parameter.Name, mor.ObjectName, e.Message));
                }
            }

            return value;
        }
    }
}
