namespace MuseDesktop;

/// <summary>Path.IsPathFullyQualified, which net48 lacks, with the rules of newer .NET.</summary>
internal static class PathExtensions
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path)
        {
            if (Path.DirectorySeparatorChar == '/') return path.StartsWith('/');
            static bool IsSeparator(char c) => c is '\\' or '/';
            // "\\server\share" and "\\?\..." are fully qualified; "\foo" and "C:foo" are not.
            return (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]))
                   || (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]));
        }
    }
}
