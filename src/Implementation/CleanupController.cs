/*
 * Runs the scheduler's cleanup activities through the machine layer: a reset after each sample,
 * moving the robot arms home, and a robot reset that opens its own activity session. Every public
 * method takes the same static lock, so calls from all instances in the process run one at a time.
 * ResetAfterSample first waits for the centrifuge to stop mechanically. It then resets a
 * centrifuge emergency shutdown when the sample's recorded error calls for it, and only after that
 * runs the ResetAfterSample activity. PalExceptions from these activities are logged through
 * HandleException and not rethrown, so callers carry on after a failed cleanup.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Telbezo.Palplus.Base;
using Telbezo.Palplus.Base.Exceptions;
using Telbezo.Palplus.Base.ParameterFramework;
using Telbezo.Palplus.PalPlusApi;
using Telbezo.Palplus.Resources;
using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.PalPlusObjects.Activities;
using NLog;

using ILogger = Telbezo.Palplus.SampleLibrary.ILogger;

namespace Telbezo.Palplus.Scheduler.Implementation
{
    public class CleanupController : ICleanupControl
    {
        /// <summary>
        /// Error code ids compared with PalException.ErrorCodeId: the first selects the
        /// emergency-shutdown reset in ResetAfterSample, and the second is ignored when that reset
        /// reports it.
        /// </summary>
        private const int CentrifugeEmergencyShutdownErrorCode = 9112;
        private const int CentrifugeAlreadyStoppedErrorCode = 9110;

        /// <summary>
        /// Static, so it is shared by every CleanupController instance; ResetAfterSample,
        /// MoveRobotArmsToHome and ResetRobot never overlap, even across instances.
        /// </summary>
        private readonly static object syncObject = new object();
        private readonly static Logger logger = LogManager.GetLogger(typeof(CleanupController).FullName);

        /// <summary>
        /// Every activity, status message and machine-object lookup in this class goes through this
        /// machine layer; the constructor sets it once.
        /// </summary>
        private IMachineLayerAccess MachineAccess { get; set; }

        public CleanupController(IMachineLayerAccess machineLayerAccess)
        {
            this.MachineAccess = machineLayerAccess;
        }

        /// <summary>
        /// 指定したサンプルの、測定後処理を実行する。
        /// CurrentNextの切り換えなどもここで行わなければならない。
        /// この処理の中で、例えば、CDSのシーケンス終了時処理や、注入口のベント処理、キャリアの搬出処理を行う。
        /// 何らかの理由で、サンプルのオートネクスト処理を行いたくない場合は、サンプルのIsAllowedAutoNextに
        /// falseを返すようにする。
        /// </summary>
        public void ResetAfterSample(ISampleContext context)
        {
            lock (syncObject)
            {
                try
                {
                    // ResetAfterSampleDone makes the reset run once per context. The early return
                    // still passes through finally, so a repeated call clears Batch.CleaningUp,
                    // sets the flag again and writes the Finished log line.
                    if (context.ResetAfterSampleDone)
                    {
                        return;
                    }
                    // Without an activity session no activity can run, so the whole reset is
                    // skipped and only an error is logged; finally still marks the context as
                    // done, so it is not retried.
                    if (context.Environment.ActivitySession != null)
                    {
                      
                        // 実験中に中遠心のケースバリデーションのエラーが発生
                        //  1.immediateモードでKeep QuietをExecuteしてメカ停止させる
                        //  2.HALTする場合は中遠心の非常停止が呼ばれてしまう(この時点では未停止)
                        //  3.エラー発生時の中遠心のメカ停止を待たずにウインドウが閉じて2回目のResetAfterSampleが実行される
                        //  4.2回目は、中遠心停止処理時(2回目はないが)にウインドウが閉じたため再度中遠心
                        //    が実行される。実験終了時にも行われる。
                        // で中遠心マシン状態が異常となる。
                        // 中測の着脱ABに入ってくる時に最大ホームに戻る時間を設けている為、
                        // ResetAfterCentrifugeを待たずにこちらの処理が走るのでケースバリデーション
                        // エラーの時はAbortが発行されてない。AbortしていればResetAfterCentrifuge完了後
                        // に実行されるので、この処理は通る。
                      
                        WaitForCentrifugeMechanicalStop(context);

                        // 警報停止メカニズムのリセットの追加（メカ停止)
                        // ※ResetAfterCentrifugeだけをコールするとRunトリガーとAbortトリガーが連続で変わるためか、
                        // メカ停止が動かない。その対応で、ResetCentrifugeEmergencyShutdownをコールしている
                        if (context.Environment.OccurredException != null &&
                            context.Environment.OccurredException.ErrorCodeId == CentrifugeEmergencyShutdownErrorCode)
                        {
                            // If this reset throws a PalException with any code other than the
                            // already-stopped one, control jumps to the catch below and the
                            // ResetAfterSample activity is not run; the failure is logged under
                            // the activity name ResetAfterSample.
                            ResetCentrifugeEmergencyShutdown(context);
                        }

                        // CleaningUp stays true only while the status message and the
                        // ResetAfterSample activity run; finally sets it back to false whether the
                        // activity succeeds, throws a PalException or throws anything else.
                        context.Sample.Batch.CleaningUp = true;

                        MachineAccess.EmitStatusMessage(MessagesKeys.Cleanup_ResetRobotArm, context.ClientId, context.ExecutionLogger);

                        logger.Debug(string.Format("{0}.ResetAfterSample(): Batch.CleaningUp={1}, Calling MachineLayerAccess.ExecuteActiviy(<ResetAfterSample>)", context.Sample.SampleId, context.Sample.Batch.CleaningUp));
                        MachineAccess.ExecuteActivity<ResetAfterSample>(context.Environment.ActivitySession);
                    }
                    else
                    {
                        logger.Error("Cannot call ResetAfterSample since Activity Session is null.");
                    }
                }
                catch (PalException exception)
                {
                    // The PalException is logged and swallowed, and finally still marks the
                    // context done; any other exception type leaves the method after finally has
                    // run.
                    HandleException(exception, "Cleanup", "ResetAfterSample", context.ExecutionLogger);
                }
                finally
                {
                    context.Sample.Batch.CleaningUp = false;
                    context.ResetAfterSampleDone = true;
                    logger.Debug(string.Format("{0}.ResetAfterSample(): Batch.CleaningUp={1}, MachineLayerAccess.ExecuteActiviy(<ResetAfterSample>) Finished",
                        context.Sample.SampleId, context.Sample.Batch.CleaningUp));
                }
            }
        }

        /// <summary>
        /// 中遠心のMスタンバイに成功後、メカの停止を待つ
        /// 失敗(30sのタイムアウト)してもとくに処理はしない
        /// </summary>
        /// <param name="context"></param>
        private void WaitForCentrifugeMechanicalStop(ISampleContext context)
        {
            // Takes the first machine object that offers the ICentrifuge capability; with none,
            // the method returns without running anything.
            var centrifuge = MachineAccess.GetMachineObjects(
                MachineObjectReference.FromCapability("ICentrifuge"), ParameterFragment.CapabilityParameters, false)
                .FirstOrDefault();

            if (centrifuge != null)
            {
                var activity = MachineAccess.GetActivityDescription("WaitForCentrifugeMechanicalStop").Create();
                activity.SetValue("Target", centrifuge.GetReference());
                activity.SetValue("Timeout", 30.0d);     // 最大値

                // Exceptions from the wait activity are not caught here, so a PalException ends
                // ResetAfterSample's steps at this point and goes to its catch.
                MachineAccess.ExecuteActivity(
                        context.Environment.ActivitySession,
                        activity);
            }
        }

        /// <summary>
        /// ResetCentrifugeEmergencyShutdownActivityの実行
        /// 実行成功した場合にメカ停止リセットが走る
        /// CentrifugeControllerのResetAfterSampleではこれが動作しないので、化学分析スケジューラで、タスクに載せてます
        /// </summary>
        private void ResetCentrifugeEmergencyShutdown(ISampleContext context)
        {
            var centrifuge = MachineAccess.GetMachineObjects(
                MachineObjectReference.FromCapability("ICentrifuge"), ParameterFragment.CapabilityParameters, false)
                .FirstOrDefault();

            if (centrifuge != null)
            {
                var activity = MachineAccess.GetActivityDescription("ResetCentrifugeEmergencyShutdownUtility").Create();
                // This activity takes the centrifuge under the parameter name machineObject,
                // unlike the Target parameter of the wait activity.
                activity.SetValue("machineObject", centrifuge.GetReference());

                try
                {
                    MachineAccess.ExecuteActivity(
                            context.Environment.ActivitySession,
                            activity);
                }
                catch (PalException ex)
                {
                    // すでに停止しているとエラー -> 場合はなにもないので、このエラーは無視
                    if (ex.ErrorCodeId == CentrifugeAlreadyStoppedErrorCode)
                    {
                        // The already-stopped error needs no handling, so it ends the method
                        // quietly; every other PalException is rethrown to ResetAfterSample's
                        // catch.
                        return;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// ロボットアームをホーム位置に移動する。
        /// </summary>
        public void MoveRobotArmsToHome(ISampleContext context)
        {
            lock (syncObject)
            {
                try
                {
                    // Uses the sample's own activity session; the shared lock keeps it from
                    // running alongside a sample reset or a robot reset.
                    MachineAccess.ExecuteActivity<MoveToHome>(context.Environment.ActivitySession);
                }
                catch (PalException exception)
                {
                    HandleException(exception, "Cleanup", "MoveToHome", context.ExecutionLogger);
                }
            }
        }

        /// <summary>
        /// オペレータ手動起動の de-Advance の CleaningUpタイマー起動用に、ロボットのリセットを実装
        /// </summary>
        /// <param name="batch">ResetAfterSampleで指定される事が求められているメソッドだが実際には参照できないので設定していない</param>
        public void ResetRobot(ISampleBatch batch)
        {
            lock (syncObject)
            {
                try
                {
                    MachineAccess.EmitStatusMessage(MessagesKeys.Cleanup_Reset);
                    // batch may be null; then only the Reset activity runs, and both log lines
                    // report CleaningUp as false.
                    if (batch != null)
                    {
                        batch.CleaningUp = true;
                    }
                    // Opens a separate session under the scheduler's client id and a fixed robot
                    // resource instead of using a sample's session, and disposes it before finally
                    // runs.
                    using (var session = this.MachineAccess.BeginActivitySession(
                        MachineAccessHelper.SchedulerClientId,
                        RobotResources.Azusa,
                        "Cleanup"))
                    {
                        logger.Debug(string.Format("Reset(): Batch.CleaningUp={0}, MachineLayerAccess.ExecuteActiviy(<Reset>) Called", batch != null && batch.CleaningUp));
                        MachineAccess.ExecuteActivity<Reset>(session);
                    }
                }
                catch (PalException exception)
                {
                    // There is no execution logger here, so HandleException writes only to the
                    // class logger.
                    HandleException(exception, "Cleanup", "Reset", null);
                }
                finally
                {
                    if (batch != null)
                    {
                        batch.CleaningUp = false;
                    }
                    logger.Debug(string.Format("Reset(): Batch.CleaningUp={0}, MachineLayerAccess.ExecuteActiviy(<Reset>) Finished",
                        batch != null && batch.CleaningUp));
                }
            }
        }

        /// <summary>
        /// Turns a PalException into one log message built from the scope and activity names. An
        /// unavailable resource is only warned about, to the execution logger when one is given and
        /// otherwise to the class logger. Aborts and every other PalException are logged as errors
        /// to the class logger, and also to the execution logger when one is given. The exception
        /// is never rethrown.
        /// </summary>
        private void HandleException(PalException palException, string scopeName, string activityName, ILogger executionLogger)
        {
            string messageTemplate;
            if (palException is PalInvalidResourceException)
            {
                messageTemplate = string.Format(CultureInfo.InvariantCulture, "{0}: Activity '{1}' unavailable.", scopeName, activityName);
                if (executionLogger != null)
                {
                    executionLogger.Warn(messageTemplate);
                }
                else
                {
                    logger.Warn(messageTemplate);
                }
            }
            else if (palException is PalAbortActivityException)
            {
                // This user-abort test sits inside the abort branch, so it is reached only for
                // exceptions that also pass the PalAbortActivityException check.
                if (palException is PalUserAbortActivityException)
                {
                    messageTemplate = string.Format(CultureInfo.InvariantCulture, "{0}: Activity '{1}' aborted by user.", scopeName, activityName);
                }
                else
                {
                    messageTemplate = string.Format(CultureInfo.InvariantCulture, "{0}: Activity '{1}' aborted due to an internal error.", scopeName, activityName);
                }
                logger.ErrorException(messageTemplate, palException);
                if (executionLogger != null)
                {
                    executionLogger.Error(messageTemplate, palException);
                }
            }
            else
            {
                messageTemplate = string.Format(CultureInfo.InvariantCulture, "{0}: Unexpected PalException while executing activity '{1}'", scopeName, activityName);
                logger.ErrorException(messageTemplate, palException);
                if (executionLogger != null)
                {
                    executionLogger.Error(messageTemplate, palException);
                }
            }
        }
    }
}
