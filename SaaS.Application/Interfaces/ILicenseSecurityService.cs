/*
 * Covers the app's licensing: the machine hardware id, license status, master-password checks,
 * activation keys, the three-day demo and locking the application. Methods that change state
 * return a bool for success and give their explanation through an out message string.
 */
using System;

namespace SaaS.Application.Interfaces;

public interface ILicenseSecurityService
{
    string GetMachineHardwareId();
    LicenseStatusDto GetLicenseStatus();
    bool VerifyMasterPassword(string password);
    bool ValidateAndApplyActivationKey(string activationKey, string companyName, out string message);
    bool ValidateAndApplyActivationKey(string activationKey, out string message);
    bool ResetLicenseWithMasterPassword(string masterPassword, int extendDays, string newMasterPassword, out string message);
    bool StartThreeDayDemo(out string message);
    bool ResetDemoForMachine(string masterPassword, out string message);
    string GenerateActivationKey(string machineHardwareId, DateTime expiryDate, bool isLifetime = false);
    void SetStoragePreference(string storageEngine, bool excelLiveSync);
    void LockApplication(string reason);
}
