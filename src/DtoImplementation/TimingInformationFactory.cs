/*
 * Converts between the stored timing entity and the timing DTO in both directions. Both directions
 * rebuild each action block through Copy, so the result never holds the source's block objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Telbezo.Palplus.SampleLibrary;
using Telbezo.Palplus.SampleLibrary.TimingInformation;

namespace Telbezo.Palplus.Scheduler.DtoImplementation
{
    /// <summary>
    /// Converts stored timing entities to DTOs and back.
    /// </summary>
    public static class TimingInformationFactory
    {
        /// <summary>
        /// The DTO of a stored entity.
        /// </summary>
        public static ISampleTimingInformation CreateDtoFromEntity(SampleTimingInfoEntity entity, string id, int startTime)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            // The id and start time come from the caller, not from the entity; the blocks keep the
            // entity's order.
            return new SampleTimingInformation(id, startTime, entity.ActionBlocks.Select(Copy).ToList());
        }

        /// <summary>
        /// The entity of a DTO.
        /// </summary>
        public static SampleTimingInfoEntity CreateEntityFromDto(ISampleTimingInformation dto)
        {
            if (dto == null)
            {
                throw new ArgumentNullException("dto");
            }
            // The entity is always marked as an estimate, whatever the DTO's origin.
            var entity = new SampleTimingInfoEntity { Source = TimingInfoSource.Estimate };
            entity.Blocks.AddRange(dto.ActionBlocks.Select(Copy));
            return entity;
        }

        /// <summary>
        /// All eight block fields are carried over, including the block's state.
        /// </summary>
        private static IActionBlockTimingInformation Copy(IActionBlockTimingInformation block)
        {
            return new ActionBlockTimingInformation(block.Id, block.Type, block.AssignedResourceType, block.AssignedResourceId,
                                                    block.AssignedResourceIndex, block.StartTime, block.Duration, block.State);
        }
    }
}
