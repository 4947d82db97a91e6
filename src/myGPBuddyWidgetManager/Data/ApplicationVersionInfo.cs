/*
 * Immutable value describing one installer release: installer id, product, version text, build
 * sequence number and installer file name. Helpers give a display name per product and, for
 * nullable values, a version or build tag with fallback text when absent.
 */
using Newtonsoft.Json;

namespace myGPBuddyWidgetManager.Data
{
    public readonly struct ApplicationVersionInfo
    {
        /// <summary>
        /// Internal, so only this assembly can build filled-in values;
        /// default(ApplicationVersionInfo) still exists with null strings, tag 0 and
        /// ProductType.UnKnown.
        /// </summary>
        internal ApplicationVersionInfo(string installerId, ProductType productType, string productVersion, int buildSequenceTag, string installerFileName)
        {
            InstallerId = installerId;
            ProductType = productType;
            ProductVersion = productVersion;
            BuildSequenceTag = buildSequenceTag;
            InstallerFileName = installerFileName;
        }

        public string InstallerId { get; }

        public ProductType ProductType { get; }

        public string ProductVersion { get; }

        public int BuildSequenceTag { get; }

        public string InstallerFileName { get; }

        /// <summary>
        /// UnKnown and any unnamed ProductType value fall to "unknown".
        /// </summary>
        public string GetProductName()
        {
            switch (ProductType)
            {
                case ProductType.BuddyWidgetManager:
                    return "Widget Manager";
                case ProductType.BuddyWidget:
                    return "Buddy";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Returns the version text, so string interpolation shows a value such as "1.2.3".
        /// </summary>
        public override string ToString() => ProductVersion;
    }

    public static class ApplicationVersionInfoExtensions
    {
        private const string NoneText = "none";
        private const string UndefinedText = "<undefined>";

        public static string GetProductVersion(this ApplicationVersionInfo? versionInfo)
        {
            // Null gives "none"; a value gives its ProductVersion, which may itself be null.
            return versionInfo == null ? NoneText : versionInfo.Value.ProductVersion;
        }

        public static string GetBuildSequenceTagString(this ApplicationVersionInfo? versionInfo)
        {
            // A tag of 42 gives "42"; a null argument gives "<undefined>".
            return versionInfo == null ? UndefinedText : versionInfo.Value.BuildSequenceTag.ToString();
        }
    }
}
