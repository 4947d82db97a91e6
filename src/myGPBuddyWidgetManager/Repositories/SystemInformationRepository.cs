/*
 * Reads the installed Buddy version and the clinical records system type from the current user's
 * Buddy registry key.
 */
using System.Linq;
using myGPBuddyWidgetManager.ClinicalSystems;
using Microsoft.Win32;

namespace myGPBuddyWidgetManager.Repositories
{
	public class SystemInformationRepository : ISystemInformationRepository
	{
        private readonly int _minClinicalSystemTypeAsInt;
        private readonly int _maxClinicalSystemTypeAsInt;

        private const string HKCU = "HKEY_CURRENT_USER";
        private const string SoftwareKey = @"Software\talnoVik\myGPBuddy";
        private const string InstalledVersionValueName = "InstalledVersion";
        private const string ClinicalSystemRecordTypeValueName = "ClincialRecordsSystemType";

		/// <summary>
		/// The enum bounds are computed once and used to screen raw registry numbers.
		/// </summary>
		public SystemInformationRepository()
		{
			_maxClinicalSystemTypeAsInt = System.Enum.GetValues(typeof(ClinicalSystemType)).Cast<int>().Max();
			_minClinicalSystemTypeAsInt = System.Enum.GetValues(typeof(ClinicalSystemType)).Cast<int>().Min();
        }

        public string GetInstalledVersionInformation()
        {
            // Registry.GetValue returns null if the key is absent and the empty-string default if
            // only the value is absent. A value stored as a non-string type fails the cast.
            return (string)GetBuddyRegistryValue(InstalledVersionValueName, string.Empty);
        }

		/// <summary>
		/// Returns null when the value is missing or lies outside the enum's lowest to highest
		/// member. A value stored as a non-integer registry type fails the int? cast.
		/// </summary>
		public ClinicalSystemType? GetClinicalRecordsSystemType()
        {
            var clinicalSystemType = (int?)GetBuddyRegistryValue(ClinicalSystemRecordTypeValueName);
            if (clinicalSystemType == null || clinicalSystemType < _minClinicalSystemTypeAsInt || clinicalSystemType > _maxClinicalSystemTypeAsInt)
            {
                return null;
            }

            return (ClinicalSystemType?)clinicalSystemType;
        }

        private static object GetBuddyRegistryValue(string valueName, object defaultValue = null) => Registry.GetValue($@"{HKCU}\{SoftwareKey}", valueName, defaultValue);
    }
}
