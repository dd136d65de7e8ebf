/*
 * Takes a volume shadow copy through WMI so that files held open can be read as they stood at one
 * moment. CreateSnapshot calls Win32_ShadowCopy.Create and then looks the new copy up by its ID to
 * get its device path. MapToSnapshot moves a live path onto that device, OpenRead opens the
 * result, and DeleteSnapshot removes the copy by the same ID, so the caller must keep the ID from
 * creation until cleanup.
 */
using System;
using System.IO;
using System.Management;

namespace DBBackupManager
{
    // Cliche instantane de volume (Volume Shadow Copy) via WMI Win32_ShadowCopy. Windows uniquement, droits admin.
    internal static class Vss
    {
        // Retourne le chemin du peripherique du cliche (ex: \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3).
        public static string CreateSnapshot(string volumeRoot, out string snapshotId, Action<string> log)
        {
            using (var cls = new ManagementClass(@"root\cimv2", "Win32_ShadowCopy", null))
            using (ManagementBaseObject args = cls.GetMethodParameters("Create"))
            {
                args["Volume"] = volumeRoot;
                args["Context"] = "ClientAccessible";
                using (ManagementBaseObject res = cls.InvokeMethod("Create", args, null))
                {
                    uint rc = Convert.ToUInt32(res["ReturnValue"]);
                    // Any nonzero ReturnValue from Create is a failure, and its code goes into the
                    // message.
                    if (rc != 0) throw new InvalidOperationException("creation du cliche refusee (code " + rc + ")");
                    snapshotId = (string)res["ShadowID"];
                }
            }
            // Create returns only the ID, so the device path needs a second query; the first match
            // is returned at once.
            using (var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM Win32_ShadowCopy WHERE ID='" + snapshotId + "'"))
                foreach (ManagementObject o in s.Get())
                {
                    string device = (string)o["DeviceObject"];
                    log("VSS: cliche cree pour " + volumeRoot);
                    return device;
                }
            throw new InvalidOperationException("cliche introuvable apres creation");
        }

        // "E:\Data\a.mdf" -> "<device>\Data\a.mdf"
        public static string MapToSnapshot(string device, string file)
        {
            // For E:\Data\a.mdf the root E:\ is three characters, which leaves Data\a.mdf. TrimEnd
            // stops a device path ending in a backslash from doubling it.
            return device.TrimEnd('\\') + "\\" + file.Substring(Path.GetPathRoot(file).Length);
        }

        public static Stream OpenRead(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public static void DeleteSnapshot(string snapshotId, Action<string> log)
        {
            // Errors are only logged, so a failed deletion does not throw to the caller.
            try
            {
                using (var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM Win32_ShadowCopy WHERE ID='" + snapshotId + "'"))
                    foreach (ManagementObject o in s.Get()) o.Delete();
                log("VSS: cliche supprime.");
            }
            catch (Exception ex) { log("VSS: suppression du cliche impossible: " + ex.Message); }
        }
    }
}
