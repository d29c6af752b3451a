namespace Elledex.Mail;

/// <summary>
/// The file operations mail filing needs; replaceable so that filing can be tested or run
/// against something other than the local disk.
/// </summary>
public interface IMailFileSystem
{
    bool FileExists(string path);

    bool DirectoryExists(string path);

    void CreateDirectory(string path);

    /// <summary>Moves the file; the destination must not exist yet.</summary>
    void MoveFile(string source, string destination);

    /// <summary>Copies the file; the destination must not exist yet.</summary>
    void CopyFile(string source, string destination);

    void DeleteFile(string path);
}

/// <summary>
/// IMailFileSystem on the local file system (System.IO).
/// </summary>
public sealed class SystemMailFileSystem : IMailFileSystem
{
    public static SystemMailFileSystem Instance { get; } = new();

    private SystemMailFileSystem() { }

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void MoveFile(string source, string destination) => File.Move(source, destination);

    public void CopyFile(string source, string destination) => File.Copy(source, destination, false);

    public void DeleteFile(string path) => File.Delete(path);
}
