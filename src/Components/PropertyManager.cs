using System;
using InstallerStudio.Core.Building;
using InstallerStudio.Core.Database;

namespace InstallerStudio.Core.Components
{
    /// <summary>
    /// Writes the product's Property rows.
    /// </summary>
    public static class PropertyManager
    {
        public static void SetProductInfo(BuildConfig config, MsiDatabase database)
        {
            database.InsertRow("Property", "ProductName", config.ProductName);
            database.InsertRow("Property", "ProductVersion", config.ProductVersion);
            database.InsertRow("Property", "Manufacturer", config.Manufacturer);
            // A new ProductCode for every build makes each build a new product, which the
            // Upgrade rows then recognise by its UpgradeCode.
            database.InsertRow("Property", "ProductCode", Guid.NewGuid().ToString("B").ToUpperInvariant());
            database.InsertRow("Property", "UpgradeCode", config.UpgradeCode);
            database.InsertRow("Property", "ProductLanguage", "1033");
            // 1 installs for all users; 2 lets a user without administrator rights install for
            // themselves.
            database.InsertRow("Property", "ALLUSERS", config.RequireAdministrator ? "1" : "2");
            if (!string.IsNullOrWhiteSpace(config.Description))
                database.InsertRow("Property", "ARPCOMMENTS", config.Description);

            // The dialog tables name these: the default font style and the dialog for errors.
            database.InsertRow("Property", "DefaultUIFont", "DlgFont8");
            database.InsertRow("Property", "ErrorDialog", "ErrorDlg");
        }
    }
}
