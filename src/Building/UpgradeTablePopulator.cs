using InstallerStudio.Core.Database;

namespace InstallerStudio.Core.Building;

/// <summary>
/// Populates the Upgrade table with MajorUpgrade rows for upgrade detection.
/// Replicates the WiX MajorUpgrade element behavior, setting properties
/// OLDPRODUCTSFOUND and NEWPRODUCTSFOUND when previous/later versions are detected.
/// </summary>
public static class UpgradeTablePopulator
{
    /// <summary>
    /// Property names set by the Upgrade table detection rows.
    /// These properties are used by FindRelatedProducts and LaunchConditions.
    /// </summary>
    private const string OlderVersionProperty = "OLDPRODUCTSFOUND";
    private const string NewerVersionProperty = "NEWPRODUCTSFOUND";

    /// <summary>
    /// Creates the Upgrade table in the database.
    /// </summary>
    public static void CreateTable(MsiDatabase database)
    {
        // The key covers UpgradeCode, both version bounds, Language and Attributes, so the two
        // detection rows below differ through their bounds and attributes.
        database.CreateTable(
            "Upgrade",
            "CREATE TABLE `Upgrade` (`UpgradeCode` CHAR(38) NOT NULL, `VersionMin` CHAR(20), `VersionMax` CHAR(20), `Language` CHAR(255), `Attributes` LONG NOT NULL, `Remove` CHAR(255), `ActionProperty` CHAR(72) NOT NULL PRIMARY KEY `UpgradeCode`, `VersionMin`, `VersionMax`, `Language`, `Attributes`)",
            "UpgradeCode", "VersionMin", "VersionMax", "Language", "Attributes", "Remove", "ActionProperty");
    }

    /// <summary>
    /// Populates the Upgrade table with detection rows for the given UpgradeCode.
    /// Inserts two rows: one for older versions and one for newer versions.
    /// Also adds FindRelatedProducts to InstallExecuteSequence and InstallUISequence.
    /// </summary>
    public static void Populate(
        MsiDatabase database,
        string upgradeCode,
        string productVersion,
        Action<string>? log = null)
    {
        // Without an UpgradeCode, no Upgrade, sequence or LaunchCondition rows are added at all.
        if (string.IsNullOrWhiteSpace(upgradeCode))
        {
            log?.Invoke("  WARNING: No UpgradeCode provided — skipping MajorUpgrade setup.");
            return;
        }

        // Row 1: detect older versions (VersionMin="0.0.0.0", VersionMax=productVersion)
        // Attribute 256 = msidbUpgradeAttributesVersionMinInclusive
        database.InsertRow("Upgrade", new object?[]
        {
            upgradeCode,
            "0.0.0.0",
            productVersion,       // exclusive upper bound
            null,                 // Language — any
            256,                  // msidbUpgradeAttributesVersionMinInclusive
            null,                 // Remove — no removal on upgrade
            OlderVersionProperty  // ActionProperty
        });

        log?.Invoke("  Upgrade row: detect versions < " + productVersion + " → OLDPRODUCTSFOUND");

        // Row 2: detect newer versions (VersionMin=productVersion, VersionMax=null)
        // Attribute msidbUpgradeAttributesOnlyDetect(2) + msidbUpgradeAttributesVersionMinInclusive(256)
        database.InsertRow("Upgrade", new object?[]
        {
            upgradeCode,
            productVersion,      // inclusive lower bound
            null,                // VersionMax — no upper bound
            null,                // Language — any
            258,                 // msidbUpgradeAttributesOnlyDetect + msidbUpgradeAttributesVersionMinInclusive
            null,                // Remove — no removal
            NewerVersionProperty // ActionProperty
        });

        log?.Invoke("  Upgrade row: detect versions >= " + productVersion + " → NEWPRODUCTSFOUND");

        // Add FindRelatedProducts action to both sequences.
        // Sequence 25: matches standard WiX MajorUpgrade placement.
        database.InsertRow("InstallExecuteSequence", new object?[] { "FindRelatedProducts", null, 25 });
        database.InsertRow("InstallUISequence", new object?[] { "FindRelatedProducts", null, 25 });

        log?.Invoke("  FindRelatedProducts added to sequences (seq 25).");

        // Downgrade prevention: block install if a newer version is already present.
        // LaunchCondition and LaunchConditions sequence action may not exist in a blank template.
        if (!database.HasTable("LaunchCondition"))
        {
            database.CreateTable(
                "LaunchCondition",
                "CREATE TABLE `LaunchCondition` (`Condition` CHAR(255) NOT NULL, `Description` CHAR(255) NOT NULL PRIMARY KEY `Condition`)",
                "Condition", "Description");
        }

        // Install proceeds only when the condition is true; the message is shown otherwise, and
        // [ProductName] is formatted at run time.
        database.InsertRow("LaunchCondition", new object?[]
        {
            "NOT NEWPRODUCTSFOUND",
            "A newer version of [ProductName] is already installed. Setup will now exit."
        });

        // Sequence 100: matching WiX LaunchConditions placement.
        database.InsertRow("InstallExecuteSequence", new object?[] { "LaunchConditions", null, 100 });
        database.InsertRow("InstallUISequence", new object?[] { "LaunchConditions", null, 100 });

        log?.Invoke("  Downgrade prevention: LaunchCondition blocks install if newer version exists.");
        log?.Invoke("  MajorUpgrade configuration complete.");
    }
}
