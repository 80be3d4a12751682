/*
 * Decides from a sample's job and its action blocks whether a fake injection is still useful. It
 * performs the injection through the chromatograph resource registered under the sample's client
 * role name. Before injecting, it waits, when the context asks for it, for that chromatograph and
 * for the data system of the sample's client to be ready. Any PalException on the way is logged to
 * both loggers and rethrown as a PalActivityRuntimeError carrying the fake-injection-failed error.
 */
using System;
using System.Globalization;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.Resources;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.Resources;
using Telbezo.Palplus.SampleLibrary.TimingInformation;
using NLog;
using System.Linq;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    public class FakeInjectionController : IFakeInjectionControl
    {
        /// <summary>
        /// Registered under a fixed name string rather than this type's full name, so its output
        /// appears under that name in the logging configuration.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger("Telbezo.Palplus.Scheduler.Implementation.FakeInjectionCoordinator");
        
        public FakeInjectionController(IMachineLayerAccess machineLayerAccess, IResourceAccess resourceAccess)
        {
            this.MachineAccess = machineLayerAccess;
            ResourceAccess = resourceAccess;
        }

        /// <summary>
        /// サンプルの処理中にフェークインジェクションを行う。
        /// サンプル終了時まで、実行中の処理を判断してフェークインジェクションを行う。
        /// フェークインジェクションが行われる場合は trueを返し、行われない場合はfalseを返す。
        /// ・シークエンス未開始の場合： 失敗する可能性があるので行わない
        /// ・Injectionセグメント終了後： その後の処理が無いためフェイクインジェクション不要
        /// ・Injectionセグメント終了前： フェイクインジェクション必要
        /// </summary>
        public bool DoFakeInjectionAtAppropriateTime(ISampleContext sampleContext)
        {
            // Returns true after injecting when there is no job, no Injection block, or a started
            // job whose last Injection block has not finished. A job not yet started, or one whose
            // Injection block has finished, returns false and nothing is injected.
            if (sampleContext.Environment.Job == null)
            {
                DoFakeInjection(sampleContext);
                return true;
            }

            // アクションブロック一覧
            ActionBlock actionBlock = sampleContext.Environment.Job.ActionBlocks.LastOrDefault(p => p.Type == ActionBlockType.Injection);

            // Injection無しの試料
            if (actionBlock == null)
            {
                DoFakeInjection(sampleContext);
                return true;
            }
            // Injection済み
            if (actionBlock.IsFinished)
            {
                // With several Injection blocks, only the last one decides; once it has finished,
                // no fake injection is done.
                return false;
            }
            // シークエンス未開始の場合： 失敗する可能性があるので行わない
            if (sampleContext.Environment.Job.ActionBlocks.All(ab => ab.State == ActionBlockState.NotYetStarted))
            {
                return false;
            }
            // Injectionセグメント終了前
            DoFakeInjection(sampleContext);
            // DoFakeInjection throws on failure, so true is returned only after an injection that
            // did not throw.
            return true;
        }

        /// <summary>
        /// サンプルのバイアル＆サンプルコンテキストを元に対象の質量分析計に対昨日するLCデバイスに
        /// フェークインジェクションを行わせる。
        /// </summary>
        public void DoFakeInjection(ISampleContext sampleContext)
        {
            try
            {
                // COMPASS FlexInjectionPlate用
                // FLEXは、Chromatograph登録せず試料トレイでIdを31~34で登録(MSDKの注入口詳細では、AOC5000でInjector登録)
                // しているので、このIdからInjectionControlの排他を取って分析計のフェイクインジェクションを呼ぶようにしている
                // FlexInjectionPlateは分析計ではなくInjectionControl
                var chromatograph = ResourceAccess.GetChromatograph(sampleContext.ClientRoleName);

                // 分析計が対応しているかはMSDKで見ることはできないので、
                // 試料Gがクライアントの場合のみ確認する
                if (sampleContext.HasToWaitForChromatographBeforeStart && chromatograph != null)
                {
                    // The chromatograph wait needs both the context flag and a found
                    // chromatograph; the data-system wait below runs whether or not a
                    // chromatograph was found.
                    chromatograph.WaitUntilIsReady(sampleContext.Environment.ActivitySession,
                        sampleContext.MachineLayerAccess);
                }

                if (sampleContext.HasToWaitForCdsBeforeStart)
                {
                    // CDSが接続されているときのみ
                    var dataSystem = ResourceAccess.GetDataSystem(sampleContext.ClientId);
                    if (dataSystem != null)
                    {
                        // The data system is looked up by ClientId, unlike the chromatograph,
                        // which is found by ClientRoleName; without a data system the wait is
                        // skipped.
                        dataSystem.WaitUntilIsReady(sampleContext.Environment);
                    }
                }

                if (chromatograph != null)
                {
                    chromatograph.DoFakeInjection(sampleContext);
                }
                else
                {
                    // A missing chromatograph is reported only after any data-system wait, and the
                    // message names the role name used for the lookup.
                    throw new PalResourceNotAvailableException(string.Format("No chromatograph with name '{0}' found.",
                        sampleContext.ClientRoleName));
                }
            }
            catch (PalException exception)
            {
                string message = string.Format(CultureInfo.InvariantCulture,
                    "Fake Injection failed: {0}", exception.Message);
                logger.ErrorException(message, exception);
                sampleContext.ExecutionLogger.Error(message, exception);
                // The caught exception is kept as the inner exception, so callers can still read
                // the underlying error.
                throw new PalActivityRuntimeError(message, PalError.Scheduler_FakeInjectionFailed, exception,
                    MessagesKeys.Scheduler_FakeInjectionFailed);
            }
        }

        private IMachineLayerAccess MachineAccess { get; set; }
        /// <summary>
        /// Supplies the chromatograph and data-system lookups used by DoFakeInjection.
        /// </summary>
        private IResourceAccess ResourceAccess { get; set; }
    }
}
