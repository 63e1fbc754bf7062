/*
 * Holds a fixed list of 68 Windows Installer error codes with their message templates, and writes
 * them into an MSI database's Error table. CreateTable defines the table. Populate then inserts
 * every entry in array order, one row per code, and reports the count through an optional log
 * callback. Populate never creates the table itself, so the Error table must already exist,
 * whether made by CreateTable or by some other step. Nothing is filtered or deduplicated at write
 * time, so the array alone decides which codes and texts end up in the package.
 */
using InstallerStudio.Core.Database;

namespace InstallerStudio.Core.Building;

/// <summary>
/// Populates the Error table with standard Windows Installer error message templates
/// (file, registry, service and product errors).
/// </summary>
public static class ErrorTablePopulator
{
    /// <summary>
    /// Standard error code -> message template. Templates use the `[n]` tokens the
    /// MSI engine substitutes itself - they're NOT format strings.
    /// </summary>
    private static readonly (int Code, string Message)[] StandardErrors =
    [
        (1301, "Cannot create the file '[2]'. A directory with this name already exists. Cancel the install and try installing to a different location."),
        (1302, "Please insert the disk: [2]"),
        (1303, "The Installer has insufficient privileges to access this directory: [2]."),
        (1304, "Error writing to file: [2]. Verify that you have access to that directory."),
        (1305, "Error reading from file [2]. Verify that the file exists and that you can access it."),
        (1306, "Another application has exclusive access to the file '[2]'. Please shut down all other applications, then click Retry."),
        (1307, "There is not enough disk space remaining to install this file: [2]. Free some disk space and click Retry, or click Cancel to exit."),
        (1308, "Source file not found: [2]. Verify that the file exists and that you can access it."),
        (1309, "Error reading from file: [3]. {{ System error [2].}} Verify that the file exists and that you can access it."),
        (1310, "Error writing to file: [3]. {{ System error [2].}} Verify that you have access to that directory."),
        (1311, "Source file not found{{(cabinet)}}: [2]. Verify that the file exists and that you can access it."),
        (1312, "Cannot create the directory '[2]'. A file with this name already exists. Please rename or remove the file and click Retry, or click Cancel to exit."),
        (1313, "The volume [2] is currently unavailable. Please select another."),
        (1314, "The specified path '[2]' is unavailable."),
        (1315, "Unable to write to the specified folder: [2]."),
        (1316, "A network error occurred while attempting to read from the file: [2]"),
        (1317, "An error occurred while attempting to create the directory: [2]"),
        (1318, "A network error occurred while attempting to create the directory: [2]"),
        (1319, "A network error occurred while attempting to open the source file cabinet: [2]"),
        (1320, "The specified path is too long: [2]"),
        (1321, "The Installer has insufficient privileges to modify this file: [2]."),
        (1322, "A portion of the folder path '[2]' is invalid. It is either empty or exceeds the length allowed by the system."),
        (1323, "The folder path '[2]' contains words that are not valid in folder paths."),
        (1324, "The folder path '[2]' contains an invalid character."),
        (1325, "Short file name creation is disabled on '[2]'. Please refer to the Name property documentation for short file name creation."),
        (1326, "Error getting file security: [3]. GetLastError: [2]"),
        (1327, "Invalid Drive: [2]"),
        (1328, "Error applying patch to file [2]. It has probably been updated by other means, and can no longer be modified by this patch. For more information contact your patch vendor. {{System Error: [3]}}"),
        (1329, "A file that is required cannot be installed because the cabinet file [2] is not digitally signed. This may indicate that the cabinet file is corrupt."),
        (1330, "A file that is required cannot be installed because the cabinet file [2] has an invalid digital signature. This may indicate that the cabinet file is corrupt.{{ Error [3] was returned by WinVerifyTrust.}}"),
        (1331, "Failed to correctly copy [2] file: CRC error."),
        (1332, "Failed to correctly move [2] file: CRC error."),
        (1333, "Failed to correctly patch [2] file: CRC error."),
        (1334, "The file '[2]' cannot be installed because the file cannot be found in cabinet file '[3]'. This could indicate a network error, an error reading from the CD-ROM, or a problem with this package."),
        (1335, "The cabinet file '[2]' required for this installation is corrupt and cannot be used. This could indicate a network error, an error reading from the CD-ROM, or a problem with this package."),
        (1401, "Could not create key: [2]. {{ System error [3].}} Verify that you have sufficient access to that key, or contact your support personnel."),
        (1402, "Could not open key: [2]. {{ System error [3].}} Verify that you have sufficient access to that key, or contact your support personnel."),
        (1403, "Could not delete value [2] from key [3]. {{ System error [4].}} Verify that you have sufficient access to that key, or contact your support personnel."),
        (1404, "Could not delete key [2]. {{ System error [3].}} Verify that you have sufficient access to that key, or contact your support personnel."),
        (1405, "Could not read value [2] from key [3]. {{ System error [4].}} Verify that you have sufficient access to that key, or contact your support personnel."),
        (1406, "Could not write value [2] to key [3]. {{ System error [4].}} Verify that you have sufficient access to that key, or contact your support personnel."),
        (1407, "Could not get value names for key [2]. {{ System error [3].}} Verify that you have sufficient access to that key, or contact your support personnel."),
        (1408, "Could not get sub key names for key [2]. {{ System error [3].}} Verify that you have sufficient access to that key, or contact your support personnel."),
        (1409, "Could not read security information for key [2]. {{ System error [3].}} Verify that you have sufficient access to that key, or contact your support personnel."),
        (1410, "Could not increase the available registry space. [2] KB of free registry space is required for the installation of this application."),
        (1920, "Service '[2]' ([3]) failed to start. Verify that you have sufficient privileges to start system services."),
        (1921, "Service '[2]' ([3]) could not be stopped. Verify that you have sufficient privileges to stop system services."),
        (1922, "Service '[2]' ([3]) could not be deleted. Verify that you have sufficient privileges to remove system services."),
        (1923, "Service '[2]' ([3]) could not be installed. Verify that you have sufficient privileges to install system services."),
        (1924, "Could not update environment variable '[2]'. Verify that you have sufficient privileges to modify environment variables."),
        (1925, "You do not have sufficient privileges to complete this installation for all users of the machine. Log on as administrator and then retry this installation."),
        (1926, "Could not set file security for file '[3]'. Error: [2]. Verify that you have sufficient privileges to modify the security permissions for this file."),
        (1927, "Component Services (COM+ 1.0) are not installed on this computer. This installation requires Component Services in order to complete successfully. Component Services are available on Windows 2000."),
        (1928, "Error registering COM+ application. Contact your support personnel for more information."),
        (1929, "Error unregistering COM+ application. Contact your support personnel for more information."),
        (1930, "The description for service '[2]' ([3]) could not be changed."),
        (1931, "The Windows Installer service cannot update the system file [2] because the file is protected by Windows. You may need to update your operating system for this program to work correctly. {{Package version: [3], OS Protected version: [4]}}"),
        (1932, "The Windows Installer service cannot update the protected Windows file [2]. {{Package version: [3], OS Protected version: [4], SFP Error: [5]}}"),
        (1700, "An invalid index was specified for the product [2]."),
        (1701, "The configuration data for this product is corrupt. Contact your support personnel."),
        (1702, "Installation source for this product is not available. Verify that the source exists and that you can access it."),
        (1703, "This installation package cannot be installed by the Windows Installer service. You must install a Windows service pack that contains a newer version of the Windows Installer service."),
        (1704, "Product '[2]' is already installed. The installation of this product has prevented the upgrade."),
        (1705, "Out of disk space -- Volume: '[2]'; required space: [3] KB; available space: [4] KB. Free some disk space and retry."),
        (1706, "No valid source could be found for product [2]. Windows Installer cannot continue."),
        (1707, "Installation of component [2] failed."),
        (1708, "Installation completed successfully."),
        (1709, "Installation failed."),
    ];

    /// <summary>
    /// Creates the Error table with no existence check. The CreateTables methods in the other
    /// populators guard with HasTable or TableExists, but this one does not, so each call asks
    /// MsiDatabase.CreateTable to create the table again.
    /// </summary>
    public static void CreateTable(MsiDatabase database)
    {
        // The key column is SHORT, a 16-bit integer in MSI SQL, so any code added to
        // StandardErrors must lie between -32768 and 32767; all current codes, 1301 to 1932, fit.
        // CHAR(0) gives Message a string type with no declared length. The trailing names list the
        // columns in the order Populate supplies values: code first, then message.
        database.CreateTable("Error",
            "CREATE TABLE `Error` (`Error` SHORT NOT NULL, `Message` CHAR(0) PRIMARY KEY `Error`)",
            "Error", "Message");
    }

    /// <summary>
    /// Writes each StandardErrors entry as its own row. Passing no log callback keeps the method
    /// silent. The inserts run one after another, so an exception from any InsertRow ends the loop
    /// before the summary line is logged.
    /// </summary>
    public static void Populate(MsiDatabase database, Action<string>? log = null)
    {
        // Counts rows handed to InsertRow. The loop never skips an entry, so the count ends equal
        // to StandardErrors.Length, which is 68.
        var written = 0;
        // Deconstructs each tuple into code and message. Iteration follows array order, so the
        // 19xx service codes are inserted before the 17xx product codes.
        foreach (var (code, message) in StandardErrors)
        {
            // Values are positional and match the Error-then-Message column order declared in
            // CreateTable. The message text goes in verbatim, with its square-bracket and
            // double-brace tokens left as they are.
            database.InsertRow("Error", code, message);
            // Incremented only after InsertRow returns, so an insert that throws is never counted.
            written++;
        }
        // With the full list this logs "  68 standard error messages written."; the two leading
        // spaces indent it like the other populators' per-step log lines.
        log?.Invoke($"  {written} standard error messages written.");
    }
}
