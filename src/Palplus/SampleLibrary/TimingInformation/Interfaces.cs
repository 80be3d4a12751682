using System;
using System.Collections.Generic;

namespace Telbezo.Palplus.SampleLibrary.TimingInformation
{
    /// <summary>
    /// Strategy that moves the schedule when a block runs late or early.
    /// </summary>
    public interface IJitterStrategy
    {
        /// <summary>
        /// Handles a block that runs past its scheduled end.
        /// </summary>
        void HandleJitter(ActionBlock jitteringActionBlock, TimeSpan elapsedTime);

        /// <summary>
        /// Moves the schedule later by increment seconds.
        /// </summary>
        void PostponeSchedule(ActionBlock jitteringActionBlock, TimeSpan elapsedTime, int increment);

        /// <summary>
        /// Moves the schedule earlier after a block finished early.
        /// </summary>
        void PreponeSchedule(ActionBlock jitteringActionBlock, TimeSpan elapsedTime);
    }

    /// <summary>
    /// Timing of a scheduling instruction.
    /// </summary>
    public interface IInstructionTimingInfo
    {
        /// <summary>Length in seconds.</summary>
        int Duration { get; }
    }

    /// <summary>
    /// An instruction of the script inside an action block that the planning can drop.
    /// </summary>
    public interface ISchedulingInstruction
    {
        /// <summary>Name, e.g. ChangeTool, ChangeLiquid, WashIsRequired.</summary>
        string Name { get; }

        /// <summary>True when the instruction need not run.</summary>
        bool IsDispensable { get; set; }

        /// <summary>Timing of the instruction.</summary>
        IInstructionTimingInfo TimingInfo { get; }
    }

    /// <summary>
    /// A tool change.
    /// </summary>
    public interface IChangeToolInstruction : ISchedulingInstruction
    {
        /// <summary>The tool requested.</summary>
        string RequestedTool { get; }
    }

    /// <summary>
    /// A liquid change.
    /// </summary>
    public interface IChangeLiquidInstruction : ISchedulingInstruction
    {
        /// <summary>The liquid requested.</summary>
        string LiquidName { get; }
    }

    /// <summary>
    /// A declaration of a script for the scheduler.
    /// </summary>
    public interface ISchedulerDeclaration
    {
        /// <summary>Name of the declaration.</summary>
        string Name { get; }

        /// <summary>Value of the declaration.</summary>
        object Value { get; }
    }

    /// <summary>
    /// Stored timing of a method.
    /// </summary>
    public interface ISampleTimingInformationEx : ISampleTimingInformation
    {
        /// <summary>Where the timing came from.</summary>
        TimingInfoSource Source { get; set; }
    }

    /// <summary>
    /// Header of a stored timing entry.
    /// </summary>
    public interface ISampleMetaData
    {
        /// <summary>Method name.</summary>
        string MethodName { get; }

        /// <summary>Method hash.</summary>
        string MethodHash { get; }

        /// <summary>Last write.</summary>
        DateTime LastModified { get; }
    }

    /// <summary>
    /// Finders on lists of scheduling instructions.
    /// </summary>
    public static class SchedulingInstructionListExtensions
    {
        /// <summary>
        /// The nearest instruction before the anchor that matches, or null.
        /// </summary>
        public static ISchedulingInstruction FindFirstBefore(this List<ISchedulingInstruction> list, Predicate<ISchedulingInstruction> match, ISchedulingInstruction anchor)
        {
            var index = list.IndexOf(anchor);
            for (var i = index - 1; i >= 0; i--)
            {
                if (match(list[i]))
                {
                    return list[i];
                }
            }
            return null;
        }

        /// <summary>
        /// The nearest instruction after the anchor that matches, or null.
        /// </summary>
        public static ISchedulingInstruction FindFirstAfter(this List<ISchedulingInstruction> list, Predicate<ISchedulingInstruction> match, ISchedulingInstruction anchor)
        {
            var index = list.IndexOf(anchor);
            if (index < 0)
            {
                return null;
            }
            for (var i = index + 1; i < list.Count; i++)
            {
                if (match(list[i]))
                {
                    return list[i];
                }
            }
            return null;
        }
    }
}
