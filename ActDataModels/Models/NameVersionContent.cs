/*
 * Wraps any object as a named, versioned JSON payload with a new id and a UTC creation time. It
 * can render that payload as a short text line or as full JSON.
 */
using System.Reflection;
using Newtonsoft.Json;

namespace ActDataModels.Models;

public class NameVersionContent
{
    /// <summary>
    /// Version comes from the assembly that contains this class, not from the wrapped object, and
    /// is null if no version can be read.
    /// </summary>
    public string Version { get; set; } = Assembly.GetAssembly(typeof(NameVersionContent))?.GetName().Version?.ToString();
    /// <summary>
    /// A new GUID and the current UTC time are assigned per instance, so two wrappers of the same
    /// object still differ.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public DateTime DateTimeUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Both serializations use these settings: camelCase property names, and reference loops
    /// skipped instead of throwing.
    /// </summary>
    private readonly JsonSerializerSettings jsonSerializerSettings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
    };

    public NameVersionContent() { }
    public NameVersionContent(object contentObject)
    {
        // Name is the short runtime type name without namespace; a null contentObject makes
        // GetType throw NullReferenceException.
        Name = contentObject.GetType().Name;
        Content = JsonConvert.SerializeObject(contentObject, jsonSerializerSettings);
    }
    public string? Name { get; set; }
    public string? Content { get; set; }

    public string? Userid { get; set; }

    /// <summary>
    /// Builds one line and keeps only its first 512 characters: a 600-character line loses its last
    /// 88, and content usually sits at the end.
    /// </summary>
    public string ToText()
    {
        string resultToTruncate = $"name: {Name} version: {Version} id: {Id} userid: {Userid} content: {Content}";
        if(resultToTruncate.Length <= 512)
        {
            return resultToTruncate;
        }
        return resultToTruncate.Substring(0, 512);
    }

    /// <summary>
    /// Content is already a JSON string, so it appears here as an escaped string value inside the
    /// outer JSON; the private settings field is not output because Newtonsoft serializes only
    /// public members by default.
    /// </summary>
    public string ToJson()
    {
        return JsonConvert.SerializeObject(this, jsonSerializerSettings);
    }
}
