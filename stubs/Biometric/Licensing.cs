// Stand-in for the SDK licensing (xyzmo.Sdk.SdkLicense) and its licence server: a component is licensed
// only after SetLicense (a null licence takes it away); the licence server always refuses, so no licence
// can be fetched.
using System;
using System.Collections.Generic;
using xyzmo.Sdk.Licensing;
using xyzmo.Sdk.Licensing.Components;

namespace xyzmo.Sdk.Licensing.Components
{
    public enum LicensedComponent
    {
        BiometricSignature
    }
}

namespace xyzmo.Sdk.Licensing
{
    public sealed class License
    {
        public License(LicensedComponent component, bool isDemoLicense)
        {
            Component = component;
            IsDemoLicense = isDemoLicense;
        }

        public LicensedComponent Component { get; }
        public bool IsDemoLicense { get; }
    }
}

namespace xyzmo.Sdk
{
    public static class SdkLicense
    {
        private static readonly Dictionary<LicensedComponent, License> licenses = new Dictionary<LicensedComponent, License>();

        public static bool IsLicensed(LicensedComponent component)
        {
            lock (licenses)
                return licenses.ContainsKey(component);
        }

        public static void SetLicense(LicensedComponent component, License license)
        {
            if (license != null && license.Component != component)
                throw new ArgumentException("The licence is not for " + component);
            lock (licenses)
            {
                if (license == null)
                    licenses.Remove(component);
                else
                    licenses[component] = license;
            }
        }

        public static License RetrieveFromLicenseServer(LicensedComponent component, string url, string userName, string password)
        {
            throw new InvalidOperationException("The licence server at " + url + " refused a licence for " + component);
        }
    }
}
