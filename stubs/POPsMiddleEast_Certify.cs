// Stand-in for the maker's activation library (POPsMiddleEast_Certify): it has no licence data
// and always refuses (no registration info, neither full nor demo, not registered).
using System;
using Models.Enum;
using RegistrationHelpers.Models;

namespace POPsMiddleEast_Certify.Helper
{
    public static class ActiviationHelper
    {
        public static void SetPOSType(PosTypeEnum posType)
        {
        }

        public static void Init(PosTypeEnum posType, Func<string, string> select, Func<string, int> exec)
        {
        }

        public static RegistrationInfo GetInfo()
        {
            return null;
        }

        public static void WriteLicenseType(string licenseType)
        {
        }

        public static bool IsFullOrDemo()
        {
            return false;
        }

        public static bool IsRegistered()
        {
            return false;
        }
    }
}
