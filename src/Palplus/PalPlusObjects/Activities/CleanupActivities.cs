namespace Telbezo.Palplus.PalPlusObjects.Activities
{
    /// <summary>
    /// Brings the robot into its rest state after a sample.
    /// </summary>
    public class ResetAfterSample : ActivityData
    {
    }

    /// <summary>
    /// Moves the robot arms to their home position.
    /// </summary>
    public class MoveToHome : ActivityData
    {
    }

    /// <summary>
    /// Resets the robot.
    /// </summary>
    public class Reset : ActivityData
    {
    }
}
