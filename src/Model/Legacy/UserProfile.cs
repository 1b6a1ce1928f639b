/*
 * Legacy entity storing an avatar URI under an integer key.
 */
using System.ComponentModel.DataAnnotations;

namespace TimeTracking.Model.Legacy
{
    public class UserProfile
    {
        [Key]
        public int Id { get; set; }
        public string AvatarUri { get; set; }
    }
}
