// Stands in for Windows.Storage.Pickers.FolderPicker: answers with the folder named by the
// environment variable ALRATRA_PICK_FOLDER, or null (cancelled) when it is unset or empty.
namespace Windows.Storage.Pickers;

public sealed class FolderPicker
{
    public const string FolderVariable = "ALRATRA_PICK_FOLDER";

    public PickerLocationId SuggestedStartLocation { get; set; }
    public IList<string> FileTypeFilter { get; } = new List<string>();

    public Task<StorageFolder?> PickSingleFolderAsync()
    {
        string? path = Environment.GetEnvironmentVariable(FolderVariable);
        return Task.FromResult(string.IsNullOrEmpty(path) ? null : new StorageFolder(path));
    }
}

public enum PickerLocationId
{
    DocumentsLibrary = 0,
}
