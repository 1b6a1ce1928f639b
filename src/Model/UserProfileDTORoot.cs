/*
 * Wraps a single UserProfile, with no logic of its own.
 */
namespace TimeTracking.Model
{
    public class UserProfileDTORoot
    {
        public UserProfile UserProfile { get; set; }

        public UserProfileDTORoot()
        {
            
        }
    }
}
