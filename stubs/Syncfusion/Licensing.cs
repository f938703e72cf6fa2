// Stand-in for Syncfusion.Licensing (SyncfusionLicenseProvider): the library's licence registration.
// No key is accepted here: whatever is passed, nothing is registered.
namespace Syncfusion.Licensing
{
    public static partial class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey) { }
    }
}
