// Stand-in for the maker's licence client (Belvofen.CALM), which cannot be had here.
// It never contacts a licence server: activation always fails, no licence file is accepted and
// no key exists. The status comes from the trial period alone: NotLicensedExperimentalPeriod while
// now is within ExperimentalPeriodStarted + ExperimentalPeriodDuration days, LockedNoLicense after.
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Belvofen
{
    public class CALM
    {
        /// <summary>
        /// Every value below NotLicensedExperimentalPeriod is locked; from it on the program is usable
        /// (SrvPanel reads the status as a number: below 90 is not ready).
        /// </summary>
        [Serializable]
        [DataContract]
        public enum LicenceStatus
        {
            [EnumMember]
            NotLicensed = 0,
            [EnumMember]
            LockedNoLicense = 1,
            [EnumMember]
            LockedTamperedFile = 2,
            [EnumMember]
            LockedInvalidAppType = 3,
            [EnumMember]
            LockedInvalidUID = 4,
            [EnumMember]
            LockedExpired = 5,
            [EnumMember]
            LockedPartnersRejected = 6,
            [EnumMember]
            LockedInvalidAppVersion = 7,
            [EnumMember]
            NotLicensedExperimentalPeriod = 90,
            [EnumMember]
            FullLicensed = 100
        }

        [Serializable]
        [DataContract]
        public struct LicenceData
        {
            [DataMember]
            public string Limits;
        }

        public delegate void DelStateChangedHandler(LicenceStatus nOldState, LicenceStatus nNewState);
        public event DelStateChangedHandler OnStateChanged;

        public int ExperimentalPeriodDuration { get; set; }
        public DateTime ExperimentalPeriodStarted { get; set; }
        public LicenceStatus Status { get; private set; }
        public LicenceData Licence { get; private set; }

        private string _sLastError = "";
        private Timer _timer;

        public void SetServerData(string sServer, int nPort)
        {
        }

        public void SetAppTypeAndVersion(string sAppType, string sVersion)
        {
        }

        public void SetLicenceFilePath(string sPath)
        {
        }

        public bool LoadLicence(string sPath, out LicenceData data)
        {
            data = new LicenceData();
            _sLastError = "No licence file is accepted";
            return false;
        }

        public void SetInitialStatus(LicenceStatus status)
        {
            Status = status;
        }

        public void Start()
        {
            CheckStatus(null);
            _timer = new Timer(CheckStatus, null, 60000, 60000);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void CheckStatus(object state)
        {
            LicenceStatus statusNew = DateTime.Now < ExperimentalPeriodStarted.AddDays(ExperimentalPeriodDuration)
                ? LicenceStatus.NotLicensedExperimentalPeriod : LicenceStatus.LockedNoLicense;
            LicenceStatus statusOld = Status;
            if (statusNew == statusOld)
                return;
            Status = statusNew;
            OnStateChanged?.Invoke(statusOld, statusNew);
        }

        public bool GetLocalUID(ref string sUID)
        {
            sUID = Environment.MachineName;
            return true;
        }

        public string GetLocalHardwareSignature()
        {
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName))).Replace("-", "");
        }

        public string GetLastErrorText()
        {
            return _sLastError;
        }

        public bool Activate(string sAppId, string sClientName, string sHostUID, bool bUpgrade)
        {
            _sLastError = "The licence server refused the activation";
            return false;
        }

        public bool FileActivate(string sPath)
        {
            _sLastError = "The licence server refused the activation file";
            return false;
        }
    }
}
