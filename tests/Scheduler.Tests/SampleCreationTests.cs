/*
 * Builds procedures, methods and samples through the scheduler's Creation and Administration
 * interfaces and checks validation and argument handling. CreateBoth combines Pick and Clean into
 * one procedure. Its parameter values are either literals or "$Name" references that forward the
 * enclosing procedure's parameters. One test runs such a method and compares the activities the
 * machine executed, so the test traces how values flow from sample to method to subprocedure. The
 * validation tests compare the exact error texts for samples, methods and procedures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Base.ParameterFramework;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.Implementation;
using Telbezo.Palplus.SampleLibrary.ScriptInterpreter;
using Xunit;

namespace Telbezo.Palplus.Scheduler.Tests
{
    public class SampleCreationTests
    {
        /// <summary>
        /// The parameters are used through $Tray and $Vol, which are filled from the call's values.
        /// </summary>
        private const string PickScript = "procedure Pick(Tray, Vol)\n" +
                                          "Move Target=$Tray\n" +
                                          "Aspirate Volume=$Vol\n" +
                                          "end\n";

        private const string CleanScript = "procedure Clean(Solvent)\n" +
                                           "Wash Solvent=$Solvent\n" +
                                           "end\n";

        private static List<IParameterDescription> Parameters(params string[] names)
        {
            // Keeps the order of the names, which the parameter-description assertions depend on.
            return names.Select(n => (IParameterDescription)new ParameterDescription(n)).ToList();
        }

        /// <summary>Both(Solvent, Vol): Pick T1 with Vol, Clean with Solvent, Pick T2 with 1.</summary>
        private static IProcedure CreateBoth(TestScheduler scheduler)
        {
            var pick = scheduler.Creation.CreateProcedure("Pick", PickScript);
            var clean = scheduler.Creation.CreateProcedure("Clean", CleanScript);
            // There is one dictionary per subprocedure, in the same order as the procedures passed
            // below. "$Vol" and "$Solvent" forward Both's parameters, while the second Pick gets
            // the literal 1.
            var values = new List<IDictionary<string, object>>
            {
                new Dictionary<string, object> { { "Tray", "T1" }, { "Vol", "$Vol" } },
                new Dictionary<string, object> { { "Solvent", "$Solvent" } },
                new Dictionary<string, object> { { "Tray", "T2" }, { "Vol", 1 } },
            };
            // Pick appears twice, so one procedure object can back several calls with different
            // values.
            return scheduler.Creation.CreateProcedureFromSubprocedures("Both", Parameters("Solvent", "Vol"), values,
                Enumerable.Repeat(ScriptReturnValueType.Void, 3), new[] { pick, clean, pick });
        }

        [Fact]
        public void CreateSampleGivesACreatedSampleWhoseScriptIsTheMethod()
        {
            using (var scheduler = new TestScheduler())
            {
                // The cast to Method exposes MethodHash, which the samples' scripts must carry.
                var method = (Method)scheduler.Creation.CreateMethod("Main", TestScheduler.Method);
                var description = new SampleDescription(method);

                // The two creation paths must give equal scripts and state; only the builder sets
                // a display name.
                var byId = scheduler.Administration.CreateSample("S1", description);
                var byBuilder = (Sample)scheduler.Creation.CreateSample(description, "S2", "Second sample");

                foreach (var sample in new[] { byId, byBuilder })
                {
                    Assert.Equal(SampleState.Created, sample.State);
                    Assert.Equal("Main", sample.Script.MethodName);
                    Assert.Equal(method.MethodHash, sample.Script.MethodHash);
                    // The method's text is kept unchanged as the sample's plain-text source.
                    Assert.Equal(TestScheduler.Method, ((PlainTextScriptSource)sample.Script.Source).Data);
                }
                Assert.Equal("S1", byId.SampleId);
                Assert.Equal("S2", byBuilder.SampleId);
                Assert.Equal("Second sample", byBuilder.DisplayName);
            }
        }

        [Fact]
        public void MethodHashFollowsEntryPointAndText()
        {
            using (var scheduler = new TestScheduler())
            {
                var hash = ((Method)scheduler.Creation.CreateMethod("Main", TestScheduler.Method)).MethodHash;

                // The same entry point and text give the same hash, while a change to either gives
                // a new hash, so stored timings follow the script.
                Assert.Equal(hash, ((Method)scheduler.Creation.CreateMethod("Main", TestScheduler.Method)).MethodHash);
                Assert.NotEqual(hash, ((Method)scheduler.Creation.CreateMethod("Main", TestScheduler.Method + "Wash\n")).MethodHash);
                Assert.NotEqual(hash, ((Method)scheduler.Creation.CreateMethod("Other", TestScheduler.Method)).MethodHash);
            }
        }

        [Fact]
        public void MethodOfCombinedProceduresRunsTheSubproceduresInOrderWithTheirValues()
        {
            using (var scheduler = new TestScheduler())
            {
                // Vol is fixed at 2.5 by the method, and Solvent is left for the sample to supply.
                var method = scheduler.Creation.CreateMethod("Run", Parameters("Solvent"),
                    new Dictionary<string, object> { { "Vol", 2.5 } }, ScriptReturnValueType.Void, CreateBoth(scheduler));
                var sample = scheduler.Administration.CreateSample("C1",
                    new SampleDescription(method, new[] { new ScriptParameter("Solvent", "Water") }));

                // Trace: Solvent=Water comes from the sample and Vol=2.5 from the method. Both
                // passes them to Pick T1 and to Clean, and the second Pick has T2 and 1 of its
                // own.
                scheduler.Execution.ExecuteSample(scheduler.ClientId, sample);

                scheduler.WaitForState("C1", SampleState.Finished, 15);
                // Filtering by the sample's scope name keeps only the activities run for C1.
                Assert.Equal(new[] { "Move Target=T1", "Aspirate Volume=2.5", "Wash Solvent=Water", "Move Target=T2", "Aspirate Volume=1" },
                             scheduler.Machine.ExecutedActivities.Where(a => a.ScopeName == "Sample.C1").Select(a => a.ToString()));
            }
        }

        [Fact]
        public void GetProcedureParameterDescriptionsGivesTheEntryProceduresParameters()
        {
            using (var scheduler = new TestScheduler())
            {
                var creation = scheduler.Creation;
                // Only the entry procedure's parameters count, so Helper's X is not listed.
                var procedure = creation.CreateProcedure("Main", "procedure Helper(X)\nMove Target=$X\nend\n" +
                                                                 "procedure Main(Tray, Vol)\ncall Helper X=$Tray\nend\n");
                var method = creation.CreateMethod("Run", Parameters("Solvent"), new Dictionary<string, object>(),
                                                   ScriptReturnValueType.Void, CreateBoth(scheduler));

                Assert.Equal(new[] { "Tray", "Vol" }, creation.GetProcedureParameterDescriptions(procedure).Select(p => p.Name));
                Assert.Equal(new[] { "Solvent", "Vol" }, creation.GetProcedureParameterDescriptions(CreateBoth(scheduler)).Select(p => p.Name));
                // Vol has a value in the method, so only Solvent remains open.
                Assert.Equal(new[] { "Solvent" }, creation.GetProcedureParameterDescriptions(method).Select(p => p.Name));
                // A broken header gives an empty list instead of an exception.
                Assert.Empty(creation.GetProcedureParameterDescriptions(creation.CreateProcedure("Main", "procedure Main(\nend\n")));
                Assert.Throws<ArgumentNullException>(() => creation.GetProcedureParameterDescriptions(null));
            }
        }

        [Fact]
        public void ValidateAcceptsScriptsOfKnownActivities()
        {
            using (var scheduler = new TestScheduler())
            {
                var creation = scheduler.Creation;
                var method = creation.CreateMethod("Main", TestScheduler.Method);
                var sample = scheduler.Administration.CreateSample("V1", new SampleDescription(method));
                ErrorLogger sampleLog, methodLog, procedureLog;

                // A valid script passes all three checks without changing the sample's state or
                // setting an invalid reason.
                Assert.True(creation.ValidateSample(scheduler.ClientId, sample, out sampleLog));
                Assert.True(creation.ValidateMethod(scheduler.ClientId, method, out methodLog));
                Assert.True(creation.ValidateProcedure(scheduler.ClientId, CreateBoth(scheduler), out procedureLog));

                Assert.False(sampleLog.HasErrors || methodLog.HasErrors || procedureLog.HasErrors);
                Assert.Null(sample.Script.InvalidReason);
                Assert.Equal(SampleState.Created, sample.State);
            }
        }

        /// <summary>A sample is validated with its parameter values, as its run will be; its method on its own is not.</summary>
        [Fact]
        public void ValidateSampleRefusesAParameterWithoutValue()
        {
            using (var scheduler = new TestScheduler())
            {
                var creation = scheduler.Creation;
                var method = creation.CreateMethod("Pick", PickScript);
                // V1 supplies Vol but not Tray; V2 supplies both.
                var open = scheduler.Administration.CreateSample("V1", new SampleDescription(method, new[] { new ScriptParameter("Vol", 5) }));
                var given = scheduler.Administration.CreateSample("V2", new SampleDescription(method, new[] { new ScriptParameter("Tray", "T1"), new ScriptParameter("Vol", 5) }));
                ErrorLogger openLog, givenLog, methodLog;

                // Sample validation uses the sample's values, so the unfilled $Tray fails V1,
                // while the method on its own passes.
                Assert.False(creation.ValidateSample(scheduler.ClientId, open, out openLog));
                Assert.True(creation.ValidateSample(scheduler.ClientId, given, out givenLog));
                Assert.True(creation.ValidateMethod(scheduler.ClientId, method, out methodLog));

                Assert.Equal(new[] { "Parse failed: Line 2: parameter '$Tray' has no value." }, openLog.Errors);
                Assert.False(givenLog.HasErrors || methodLog.HasErrors);
            }
        }

        [Theory]
        [InlineData("Main", "procedure Main(\nMove\nend\n", "Parse failed: Line 1: invalid procedure header.")]
        [InlineData("Main", "procedure Main()\nMove\n", "Parse failed: Line 3: procedure 'Main' has no 'end'.")]
        [InlineData("Main", "procedure Main()\nblock Sideways Robot\nMove\nend\n", "Parse failed: Line 2: expected 'block <ActionBlockType> <ResourceType>'.")]
        [InlineData("Main", "procedure Main()\ncall Missing\nend\n", "Parse failed: Line 2: procedure 'Missing' not found.")]
        [InlineData("Other", TestScheduler.Method, "Parse failed: procedure 'Other' not found.")]
        [InlineData("Main", "procedure Main()\nFoo X=1\nMove\nBar\nend\n", "Line 2: unknown activity 'Foo'.", "Line 4: unknown activity 'Bar'.")]
        public void ValidateRefusesSyntaxErrorsAndUnknownActivitiesWithTheReason(string entryPoint, string script, params string[] reasons)
        {
            using (var scheduler = new TestScheduler())
            {
                var creation = scheduler.Creation;
                var method = creation.CreateMethod(entryPoint, script);
                var sample = scheduler.Administration.CreateSample("V1", new SampleDescription(method));
                ErrorLogger sampleLog, methodLog, procedureLog;

                Assert.False(creation.ValidateSample(scheduler.ClientId, sample, out sampleLog));
                Assert.False(creation.ValidateMethod(scheduler.ClientId, method, out methodLog));
                Assert.False(creation.ValidateProcedure(scheduler.ClientId, creation.CreateProcedure(entryPoint, script), out procedureLog));

                // Sample, method and procedure validation report the same list of errors.
                Assert.Equal(reasons, sampleLog.Errors);
                Assert.Equal(reasons, methodLog.Errors);
                Assert.Equal(reasons, procedureLog.Errors);
                // The sample's InvalidReason keeps only the first error.
                Assert.Equal(reasons[0], sample.Script.InvalidReason);
            }
        }

        [Fact]
        public void EmptyNamesScriptsAndClientsAreRefused()
        {
            using (var scheduler = new TestScheduler())
            {
                var creation = scheduler.Creation;
                var procedure = creation.CreateProcedure("Pick", PickScript);
                var method = creation.CreateMethod("Main", TestScheduler.Method);
                var description = new SampleDescription(method);
                var sample = scheduler.Administration.CreateSample("S1", description);
                var none = new Dictionary<string, object>();
                ErrorLogger log;

                // Empty strings are refused like null, and each exception names the argument that
                // was empty.
                Assert.Equal("methodEntryPoint", Assert.Throws<ArgumentNullException>(() => creation.CreateMethod("", TestScheduler.Method)).ParamName);
                Assert.Equal("methodScript", Assert.Throws<ArgumentNullException>(() => creation.CreateMethod("Main", "")).ParamName);
                Assert.Equal("methodEntryPoint", Assert.Throws<ArgumentNullException>(
                    () => creation.CreateMethod(null, Parameters(), none, ScriptReturnValueType.Void, procedure)).ParamName);
                Assert.Equal("procedure", Assert.Throws<ArgumentNullException>(
                    () => creation.CreateMethod("Main", Parameters(), none, ScriptReturnValueType.Void, null)).ParamName);
                Assert.Equal("procedureEntryPoint", Assert.Throws<ArgumentNullException>(() => creation.CreateProcedure("", PickScript)).ParamName);
                Assert.Equal("procedureScript", Assert.Throws<ArgumentNullException>(() => creation.CreateProcedure("Pick", null)).ParamName);
                Assert.Equal("enclosingProcedureName", Assert.Throws<ArgumentNullException>(() => creation.CreateProcedureFromSubprocedures(
                    "", Parameters(), new[] { none }, new[] { ScriptReturnValueType.Void }, new[] { procedure })).ParamName);
                Assert.Equal("subProcedures", Assert.Throws<ArgumentNullException>(() => creation.CreateProcedureFromSubprocedures(
                    "Both", Parameters(), new[] { none }, new[] { ScriptReturnValueType.Void }, null)).ParamName);
                Assert.Equal("sampleId", Assert.Throws<ArgumentNullException>(() => scheduler.Administration.CreateSample("", description)).ParamName);
                Assert.Equal("sampleDescription", Assert.Throws<ArgumentNullException>(() => scheduler.Administration.CreateSample("S2", null)).ParamName);
                Assert.Equal("jobId", Assert.Throws<ArgumentNullException>(() => creation.CreateSample(description, "", "Name")).ParamName);

                // A null client id is refused with access denied, not with an argument error.
                Assert.Throws<PalAccessDeniedException>(() => creation.ValidateSample(null, sample, out log));
                Assert.Throws<PalAccessDeniedException>(() => creation.ValidateMethod(null, method, out log));
                // The overload without a client id throws InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => creation.ValidateProcedure(procedure, out log));
                // The refused calls leave the sample in state Created.
                Assert.Equal(SampleState.Created, sample.State);
            }
        }
    }
}
