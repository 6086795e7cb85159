// Stands in for CommunityToolkit.Maui's FileSaver (the package is not served here): there is no
// folder picker, so files go to the Downloads folder under the app's data folder.
namespace CommunityToolkit.Maui.Storage
{
    public interface IFileSaver
    {
        Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
    }

    public class FileSaveException(string message) : Exception(message);

    public record FileSaverResult(string? FilePath, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;

        public void EnsureSuccess()
        {
            if (!IsSuccessful)
                throw Exception!;
        }
    }

    public class FileSaver : IFileSaver
    {
        public static IFileSaver Default { get; } = new FileSaver();

        public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
        {
            try
            {
                string folder = Path.Combine(FileSystem.Current.AppDataDirectory, "Downloads");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, Path.GetFileName(fileName));
                await using var file = File.Create(path);
                await stream.CopyToAsync(file, cancellationToken);
                return new FileSaverResult(path, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors give a failed result, rewrapped with just their
                // message; others propagate, whereas the toolkit's FileSaver returns the caught
                // exception itself.
                return new FileSaverResult(null, new FileSaveException(ex.Message));
            }
        }
    }
}
