using System.Collections.Generic;
using Telbezo.Palplus.Base.ParameterFramework;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.Scheduler.DtoImplementation;

namespace Telbezo.Palplus.PalPlusApi
{
    /// <summary>
    /// Creating and validating samples, methods and procedures.
    /// </summary>
    public interface ISampleCreationService
    {
        /// <summary>Creates a sample from a job builder.</summary>
        ISample CreateSample(IJobBuilder builder, string jobId, string displayName);

        /// <summary>Creates a procedure from its script.</summary>
        IProcedure CreateProcedure(string procedureEntryPoint, string procedureScript);

        /// <summary>Creates a procedure that calls the sub-procedures.</summary>
        IProcedure CreateProcedureFromSubprocedures(string enclosingProcedureName,
                                                    IEnumerable<IParameterDescription> enclosingProcedureParameters,
                                                    IEnumerable<IDictionary<string, object>> subProceduresParameterValues,
                                                    IEnumerable<ScriptReturnValueType> returnValueTypes,
                                                    IEnumerable<IProcedure> subProcedures);

        /// <summary>Creates a method from its script.</summary>
        IMethod CreateMethod(string methodEntryPoint, string methodScript);

        /// <summary>Creates a method from a procedure and parameter values.</summary>
        IMethod CreateMethod(string methodEntryPoint, IEnumerable<IParameterDescription> sampleListParameters, IDictionary<string, object> methodParameterValues, ScriptReturnValueType returnValueType, IProcedure procedure);

        /// <summary>Validates the sample for the client.</summary>
        bool ValidateSample(string clientId, ISample sampleToValidate, out ErrorLogger errorLogger);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        bool ValidateSample(ISample sampleToValidate, out ErrorLogger errorLogger);

        /// <summary>Validates the method for the client.</summary>
        bool ValidateMethod(string clientId, IMethod methodToValidate, out ErrorLogger errorLogger);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        bool ValidateMethod(IMethod methodToValidate, out ErrorLogger errorLogger);

        /// <summary>Validates the procedure for the client.</summary>
        bool ValidateProcedure(string clientId, IProcedure procedureToValidate, out ErrorLogger errorLogger);

        /// <summary>The overload without a client id; the local service refuses it (InvalidOperationException).</summary>
        bool ValidateProcedure(IProcedure procedureToValidate, out ErrorLogger errorLogger);

        /// <summary>The parameter descriptions of the procedure's entry procedure.</summary>
        List<IParameterDescription> GetProcedureParameterDescriptions(IProcedure procedure);

        /// <summary>Information on the client's running sample.</summary>
        SampleExecutionInformation CurrentlyRunningSample(string clientId);
    }
}
