/*
 * Holds only an empty Execute method and carries no state.
 */
#pragma warning disable 1591

namespace TimeTracking
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
#pragma warning restore 1591
