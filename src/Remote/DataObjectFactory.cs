/*
 * Declares an empty internal class in the Remote namespace, with no members.
 */
namespace Telbezo.Palplus.Scheduler.Remote
{
    internal class DataObjectFactory
    {
    }
}
