/*
 * Holds a file name and its data as strings; neither is null by default.
 */
namespace ActDataModels.Models
{
    public class StringFile
    {
        public string Filename { get; set; } = string.Empty;
        public string Data { get; set; } = string.Empty;
    }
}
