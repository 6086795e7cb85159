/*
 * Describes the body of an enrollment validation error: type, title, status and a field-keyed
 * error list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ActDataModels.Models;

public class Errors
{
    /// <summary>
    /// Newtonsoft's JsonProperty maps the dotted JSON key, which is not a valid C# identifier, onto
    /// this property.
    /// </summary>
    [JsonProperty("enrollment.estimatedarriveTime.errors")]
    public List<string>? enrollmentestimatedarriveTimeerrors { get; set; }
}

public class EnrollmentError
{
    public string? type { get; set; }
    public string? title { get; set; }
    public int? status { get; set; }
    public Errors? errors { get; set; }
}
