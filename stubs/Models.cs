// Stand-in for the models of the maker's registration, licence-server and POS-type libraries:
// only the members that the updater reads or sets.
using System;

namespace RegistrationHelpers.Models
{
    public class RegistrationInfo
    {
        public string Product_Key { get; set; }
    }

    public class UpdateLog
    {
        public DateTime UpgradeEnd { get; set; }
        public DateTime UpdateStart { get; set; }
        public DateTime UpdateEnd { get; set; }
        public string CurrentVersion { get; set; }
        public string PreviousVersion { get; set; }
        public string ProductKey { get; set; }
        public string UpdaterVersion { get; set; }
    }
}

namespace POPsAuthService.Models
{
    public class POPsData
    {
        public string productKey { get; set; }
    }

    public class POPsPostBack
    {
        public bool Pass { get; set; }
        public string LicenseType { get; set; }
        public object UserData { get; set; }
        public int? FailedCode { get; set; }
    }
}

namespace Models.Enum
{
    public enum PosTypeEnum
    {
        POPsRestaraunt,
        POPsRetail
    }
}
