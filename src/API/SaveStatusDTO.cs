/*
 * Carries the outcome of a save: status text, record id and server date-time.
 */
namespace TimeTracking.API;

public class SaveStatusDTO
{
    public string status { get; set; }
    public int id { get; set; }
    public TimeTracking.Model.ServerDateTime ServerDateTime { get; set; }

    public SaveStatusDTO()
    {
    }
}
