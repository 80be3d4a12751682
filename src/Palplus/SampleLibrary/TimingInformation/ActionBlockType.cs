/*
 * Lists the kinds of action block and splits them, through a single switch, into the set that
 * IsRobotActionBlock reports as robot blocks and all the rest.
 */
namespace Telbezo.Palplus.SampleLibrary.TimingInformation
{
    /// <summary>
    /// Kind of an action block.
    /// </summary>
    public enum ActionBlockType
    {
        SampleHandling,
        Init,
        Barcode,
        RobotPick,
        MoveSampleFromCarrierViaRobot,
        MoveSampleToCarrier,
        TransferActionBlock,
        LandingActionBlock,
        LoadPlate,
        GrabLid,
        GripWithLid,
        ReleaseLid,
        ReleaseLidGripped,
        InjectSample,
        Injection,
        Wash,
        PumpVolume,
        ExecutionUnitPreWash,
        /// <summary>
        /// ExecutionUnitRun and every member below it fall outside the robot set, while
        /// ExecutionUnitPreWash just above is inside it.
        /// </summary>
        ExecutionUnitRun,
        Analyze,
        Wait,
        WaitForInject,
        WaitForReady,
        SetBusy,
        Buffer,
        MasterABResource,
        Delimiter
    }

    /// <summary>
    /// Extensions of <see cref="ActionBlockType"/>.
    /// </summary>
    public static class ActionBlockTypeExtensions
    {
        /// <summary>
        /// True for the kinds of block the robot arm executes.
        /// </summary>
        public static bool IsRobotActionBlock(this ActionBlockType type)
        {
            // The switch names members, not positions, so only the eighteen cases from
            // SampleHandling to ExecutionUnitPreWash return true; a newly added member returns
            // false until it is listed here.
            switch (type)
            {
                case ActionBlockType.SampleHandling:
                case ActionBlockType.Init:
                case ActionBlockType.Barcode:
                case ActionBlockType.RobotPick:
                case ActionBlockType.MoveSampleFromCarrierViaRobot:
                case ActionBlockType.MoveSampleToCarrier:
                case ActionBlockType.TransferActionBlock:
                case ActionBlockType.LandingActionBlock:
                case ActionBlockType.LoadPlate:
                case ActionBlockType.GrabLid:
                case ActionBlockType.GripWithLid:
                case ActionBlockType.ReleaseLid:
                case ActionBlockType.ReleaseLidGripped:
                case ActionBlockType.InjectSample:
                case ActionBlockType.Injection:
                case ActionBlockType.Wash:
                case ActionBlockType.PumpVolume:
                case ActionBlockType.ExecutionUnitPreWash:
                    return true;
                // Also reached by a cast integer that names no member, so (ActionBlockType)99
                // gives false without an exception.
                default:
                    return false;
            }
        }
    }
}
