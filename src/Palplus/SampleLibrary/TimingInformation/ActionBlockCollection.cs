using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Telbezo.Palplus.SampleLibrary.TimingInformation
{
    /// <summary>
    /// The blocks of a job list, ordered by ScheduledStartTime. Safe to change from one thread while others read.
    /// </summary>
    public class ActionBlockCollection : IEnumerable<ActionBlock>
    {
        private readonly List<ActionBlock> items = new List<ActionBlock>();

        /// <summary>Number of blocks.</summary>
        public int Count
        {
            get
            {
                lock (items)
                {
                    return items.Count;
                }
            }
        }

        /// <summary>
        /// Adds a block at its place in the order.
        /// </summary>
        public void Add(ActionBlock actionBlock)
        {
            lock (items)
            {
                if (!items.Contains(actionBlock))
                {
                    items.Add(actionBlock);
                }
            }
        }

        /// <summary>
        /// Adds blocks at their place in the order.
        /// </summary>
        public void AddRange(IEnumerable<ActionBlock> actionBlocks)
        {
            foreach (var actionBlock in actionBlocks)
            {
                Add(actionBlock);
            }
        }

        /// <summary>
        /// Removes a block.
        /// </summary>
        public bool Remove(ActionBlock actionBlock)
        {
            lock (items)
            {
                return items.Remove(actionBlock);
            }
        }

        /// <summary>
        /// Removes all blocks.
        /// </summary>
        public void Clear()
        {
            lock (items)
            {
                items.Clear();
            }
        }

        /// <summary>
        /// Position of the block in the order, or -1.
        /// </summary>
        public int IndexOf(ActionBlock actionBlock)
        {
            lock (items)
            {
                SortItems();
                return items.IndexOf(actionBlock);
            }
        }

        /// <summary>
        /// A copy of the blocks that match, in order.
        /// </summary>
        public IList<ActionBlock> FindAll(Predicate<ActionBlock> match)
        {
            return Snapshot().Where(ab => match(ab)).ToList();
        }

        /// <summary>
        /// The first block after index that matches, or null.
        /// </summary>
        public ActionBlock Find1stAfter(int index, Predicate<ActionBlock> match)
        {
            return Snapshot().Skip(Math.Max(0, index + 1)).FirstOrDefault(ab => match(ab));
        }

        /// <summary>
        /// The last block before index that matches, or null.
        /// </summary>
        public ActionBlock FindLastBefore(int index, Predicate<ActionBlock> match)
        {
            return Snapshot().Take(Math.Max(0, index)).LastOrDefault(ab => match(ab));
        }

        /// <summary>
        /// Enumerates a snapshot in order.
        /// </summary>
        public IEnumerator<ActionBlock> GetEnumerator()
        {
            return ((IEnumerable<ActionBlock>)Snapshot()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private ActionBlock[] Snapshot()
        {
            lock (items)
            {
                SortItems();
                return items.ToArray();
            }
        }

        private void SortItems()
        {
            for (var i = 1; i < items.Count; i++)
            {
                if (items[i - 1].ScheduledStartTime() > items[i].ScheduledStartTime())
                {
                    var sorted = items.Select((ab, position) => new { ab, position, start = ab.ScheduledStartTime() })
                                      .OrderBy(x => x.start)
                                      .ThenBy(x => x.position)
                                      .Select(x => x.ab)
                                      .ToList();
                    items.Clear();
                    items.AddRange(sorted);
                    return;
                }
            }
        }
    }
}
