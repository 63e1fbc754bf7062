using System.Text.RegularExpressions;

namespace InstallerStudio.Core.Utilities;

/// <summary>
/// Utility class for generating WiX-compliant File Names (MsiFileName).
/// </summary>
public static partial class MsiFileNameGenerator
{
    /// <summary>
    /// 8.3 limits: a base name of at most 8 characters and an extension of at most 3.
    /// </summary>
    private const int MaxShortNameLength = 8;
    private const int MaxShortExtLength = 3;

    /// <summary>
    /// Used for short names, which drop dots and hyphens; Is83Compliant accepts hyphens in names it
    /// keeps as they are.
    /// </summary>
    [GeneratedRegex(@"[^A-Za-z0-9_]")]
    private static partial Regex InvalidCharsRegex();

    [GeneratedRegex(@"^[A-Za-z0-9_\-]+$")]
    private static partial Regex ValidNameCharsRegex();

    [GeneratedRegex(@"^[A-Za-z0-9]+$")]
    private static partial Regex ValidExtCharsRegex();

    [GeneratedRegex(@"[^A-Za-z0-9_.]")]
    private static partial Regex IdentifierCleanupRegex();

    [GeneratedRegex(@"[^A-Za-z0-9_.]")]
    private static partial Regex SanitizeCleanupRegex();

    /// <summary>
    /// Generates an MSI file name suitable for WiX Package element.
    /// Returns long name if 8.3 compliant, otherwise returns "shortname|longname" format.
    /// </summary>
    /// <param name="longFileName">The original long file name (e.g., "LongApplicationName.dll")</param>
    /// <param name="shortNameCounter">Counter appended to short name to ensure uniqueness (default 1)</param>
    /// <returns>File name for WiX File element</returns>
    public static string GenerateMsiFileName(string longFileName, int shortNameCounter = 1)
    {
        if (string.IsNullOrEmpty(longFileName))
            throw new ArgumentNullException(nameof(longFileName));

        // If already 8.3 compliant, return as-is
        if (Is83Compliant(longFileName))
            return longFileName;

        // Return "shortname|longname" format for WiX
        var shortName = GenerateShortName(longFileName, shortNameCounter);
        // Example: "LongApplicationName.dll" with counter 1 gives
        // "LONGAP~1.DLL|LongApplicationName.dll". The counter is the only thing that keeps two
        // short names apart, so callers must pass a different one for names that shorten the same
        // way.
        return $"{shortName}|{longFileName}";
    }

    /// <summary>
    /// Stricter than the file system: names with more than one underscore, or with characters
    /// outside letters, digits, '_' and '-', are always given a short name. "app.config" fails
    /// because "config" is longer than 3.
    /// </summary>
    private static bool Is83Compliant(string fileName)
    {
        if (fileName.Contains(' '))
            return false;

        if (fileName.Any(c => "+=[];,".Contains(c)))
            return false;

        var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);

        if (ext.StartsWith('.'))
            ext = ext[1..];

        if (nameWithoutExt.Length > MaxShortNameLength || ext.Length > MaxShortExtLength)
            return false;

        // Rejects names like "a.b.c", where the base name keeps an inner dot.
        if (nameWithoutExt.Contains('.'))
            return false;

        if (nameWithoutExt.Count(c => c == '_') > 1)
            return false;

        if (!ValidNameCharsRegex().IsMatch(nameWithoutExt))
            return false;

        if (!string.IsNullOrEmpty(ext) && !ValidExtCharsRegex().IsMatch(ext))
            return false;

        return true;
    }

    private static string GenerateShortName(string longFileName, int counter)
    {
        var nameWithoutExt = Path.GetFileNameWithoutExtension(longFileName);
        var ext = Path.GetExtension(longFileName);

        if (ext.StartsWith('.'))
            ext = ext[1..];

        // Characters are removed rather than replaced, so "My-App" becomes "MyApp". If nothing is
        // left, "FILE" is used.
        var cleaned = InvalidCharsRegex().Replace(nameWithoutExt, "");
        if (string.IsNullOrEmpty(cleaned))
            cleaned = "FILE";

        var counterStr = counter.ToString();
        // The "~" and the counter digits come out of the 8 characters. Counter 1 leaves 6 and
        // counter 10 leaves 5. From 6 digits on, the floor of 2 lets the short name run past 8
        // characters.
        var maxNameLen = MaxShortNameLength - counterStr.Length - 1;

        if (maxNameLen < 2)
            maxNameLen = 2;

        string shortName;
        if (cleaned.Length > maxNameLen)
        {
            shortName = cleaned[..maxNameLen].ToUpperInvariant();
        }
        else
        {
            shortName = cleaned.ToUpperInvariant();
        }

        // Long extensions are cut rather than rejected, so ".config" becomes "CON".
        var shortExt = ext.Length > MaxShortExtLength
            ? ext[..MaxShortExtLength].ToUpperInvariant()
            : ext.ToUpperInvariant();

        var fullShortName = $"{shortName}~{counter}";
        if (!string.IsNullOrEmpty(shortExt))
        {
            fullShortName += $".{shortExt}";
        }

        return fullShortName;
    }

    /// <summary>
    /// Generates a valid WiX Identifier for a File element.
    /// Identifiers must start with a letter or underscore, and contain only letters,
    /// digits, underscores, and periods, with a maximum length of 255 characters.
    /// </summary>
    /// <param name="fileName">File name or path to generate identifier from</param>
    /// <param name="prefix">Optional prefix for the identifier</param>
    /// <returns>Valid WiX identifier</returns>
    public static string GenerateFileIdentifier(string fileName, string? prefix = null)
    {
        if (string.IsNullOrEmpty(fileName))
            throw new ArgumentNullException(nameof(fileName));

        // The whole string is used, so path separators turn into '_'. "bin/My App.dll" becomes
        // "bin_My_App.dll".
        var identifier = fileName;

        // Replace invalid characters with underscore (keep alphanumeric, dot, underscore)
        identifier = IdentifierCleanupRegex().Replace(identifier, "_");

        // Remove leading dots
        identifier = identifier.TrimStart('.');

        // Ensure identifier starts with a letter or underscore
        if (identifier.Length > 0 && char.IsDigit(identifier[0]))
        {
            identifier = "_" + identifier;
        }

        // Add prefix if provided
        if (!string.IsNullOrEmpty(prefix))
        {
            // The prefix is added after the digit check, so it is not cleaned and it decides the
            // first character.
            identifier = prefix + identifier;
        }

        // Truncate to 255 characters max
        if (identifier.Length > 255)
        {
            var ext = Path.GetExtension(identifier);
            // Path.GetExtension includes the dot. An extension of up to 9 characters is kept at
            // the end and the rest is cut to fit 255.
            if (!string.IsNullOrEmpty(ext) && ext.Length < 10)
            {
                identifier = identifier[..(255 - ext.Length)] + ext;
            }
            else
            {
                identifier = identifier[..255];
            }
        }

        return identifier;
    }

    /// <summary>
    /// Sanitizes an input string to create a valid WiX Identifier by replacing invalid characters
    /// and ensuring it follows WiX Identifier rules (starts with letter/underscore, max 255 len).
    /// </summary>
    public static string SanitizeIdentifier(string input)
    {
        if (string.IsNullOrEmpty(input))
            throw new ArgumentNullException(nameof(input));

        // Unlike GenerateFileIdentifier, underscores at either end are removed, so "__x__" becomes
        // "x". "_.x" loses the underscore first and then the dot, leaving "x".
        var identifier = SanitizeCleanupRegex().Replace(input, "_");
        
        // Remove leading/trailing underscores
        identifier = identifier.Trim('_');
        
        // Remove leading dots
        identifier = identifier.TrimStart('.');

        // Ensure identifier starts with a letter or underscore
        if (identifier.Length > 0 && char.IsDigit(identifier[0]))
        {
            identifier = "_" + identifier;
        }

        // Input made only of underscores or dots trims down to nothing and becomes "ITEM".
        if (string.IsNullOrEmpty(identifier))
            identifier = "ITEM";

        // Truncate to 255 characters max
        if (identifier.Length > 255)
        {
            identifier = identifier[..255];
        }

        return identifier;
    }
}
