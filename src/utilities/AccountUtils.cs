/*
 * Gives a Windows account full control of one file by adding an allow rule to its ACL; any failure
 * is logged as a warning, not thrown.
 */
using log;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace utilities
{
    public static class AccountUtils
    {
        public static void AddFullControlToUser(string filePath, WindowsIdentity identity)
        {
            try
            {
                FileSecurity security = File.GetAccessControl(filePath);
                // identity.User is the account's SID, and the new rule is added alongside the
                // existing entries.
                security.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(filePath, security);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Warn("AccountUtils.AddFullControlToUser(): " + filePath + " fail,errormsg=" + ex.Message);
            }
        }
    }
}
