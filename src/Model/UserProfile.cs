/*
 * Holds a user's avatar link, last notification time and language settings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TimeTracking.Model
{
    public class UserProfile
	{
		[Key]
		public int Id { get; set; }
		
		public string AvatarUri { get; set; }

		public DateTime? LastNotificationDate { get; set; }

		public string Language { get; set; }
		public string Locale { get; set; }
		/// <summary>
		/// Not stored as a column. Language wins unless it is null or whitespace, in which case
		/// Locale is used.
		/// </summary>
		[NotMapped]
		public string PreferredLanguageCode => string.IsNullOrWhiteSpace(Language) ? Locale : Language;
	}
}
