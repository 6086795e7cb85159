/*
 * Stores one entry about a user, a data name and a data time range, tagged with an app value.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models;

public class Gdpr
{
    public int Id { get; set; }
    public GdprApp App { get; set; }
    public string G_USERID { get; set; }
    public string G_NAME { get; set; }
    public DateTime G_TIME { get; set; }
    public string G_DATANAME { get; set; }
    public DateTime G_DATASTARTTIME { get; set; }
    public DateTime G_DATAENDTIME { get; set; }
}
