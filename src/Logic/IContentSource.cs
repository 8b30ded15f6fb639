namespace Overtime.Logic;

/// <summary>Reads the content pack's files by their path inside the pack.</summary>
public interface IContentSource
{
    bool TryRead(string path, out string text);
}
