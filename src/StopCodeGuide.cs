/*
 * Plain explanations of the Windows stop codes a home user is most likely to meet. A code this
 * guide does not know still gets its eight-digit hex form and a general explanation.
 */
using System.Collections.Generic;
using System.Globalization;

namespace RenveZa
{
    internal static class StopCodeGuide
    {
        /// <summary>
        /// Keys are held as long, but Explain looks them up with the code cut to its unsigned low
        /// 32 bits. So a key must lie between zero and 0xFFFFFFFF to ever be found.
        /// </summary>
        private static readonly Dictionary<long, string> Known = new Dictionary<long, string> {
            { 0x0A, "IRQL_NOT_LESS_OR_EQUAL: a driver or program used memory it should not have. A recently added driver or device is a common link." },
            { 0x1A, "MEMORY_MANAGEMENT: Windows found a memory management problem. Memory or a driver may be involved." },
            { 0x24, "NTFS_FILE_SYSTEM: Windows had a problem with the file system on a drive. Back up your files before anything else." },
            { 0x3B, "SYSTEM_SERVICE_EXCEPTION: a system routine failed. A driver or recent update may be involved." },
            { 0x50, "PAGE_FAULT_IN_NONPAGED_AREA: Windows referred to memory that was not there. Memory, a driver or antivirus software may be involved." },
            { 0x77, "KERNEL_STACK_INPAGE_ERROR: Windows could not read data it needed from the drive. Back up your files before anything else." },
            { 0x7A, "KERNEL_DATA_INPAGE_ERROR: Windows could not read data it needed from the drive. Back up your files before anything else." },
            { 0x7E, "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED: a driver or system thread hit an error it could not handle." },
            { 0x9F, "DRIVER_POWER_STATE_FAILURE: a driver did not finish a power change, such as going to sleep or waking up." },
            { 0xD1, "DRIVER_IRQL_NOT_LESS_OR_EQUAL: a driver used memory it should not have. Network, graphics and storage drivers are common links." },
            { 0xEF, "CRITICAL_PROCESS_DIED: a process Windows needs stopped. Damaged system files or a failing drive can cause this. Back up your files before anything else." },
            { 0xF4, "CRITICAL_OBJECT_TERMINATION: a process Windows needs ended. A failing drive can cause this. Back up your files before anything else." },
            { 0x116, "VIDEO_TDR_FAILURE: the graphics driver stopped responding and could not be recovered." },
            { 0x124, "WHEA_UNCORRECTABLE_ERROR: the hardware reported an error it could not correct. Heat, power or a failing part may be involved." },
            { 0x133, "DPC_WATCHDOG_VIOLATION: a driver took too long to respond. Storage and graphics drivers are common links." }
        };

        /// <summary>
        /// Gives one fixed sentence for a missing code. Otherwise it gives a sentence that starts
        /// with the eight-digit hex form, and an unknown code gets the general text instead of
        /// null.
        /// </summary>
        internal static string Explain(long? code)
        {
            if (code == null) return "No usable stop code was recorded.";
            // The unchecked cast keeps only the low 32 bits and reads them as unsigned, so it
            // never throws. A negative code such as -1 prints as 0xFFFFFFFF, and 0x124 is padded
            // to 0x00000124.
            string hex = "0x" + unchecked((uint)code.Value).ToString("X8", CultureInfo.InvariantCulture);
            string meaning;
            // The lookup uses the same truncation as the hex text, so the code shown is the code
            // looked up, widened back to long for the dictionary. For example, 0x1000000D1
            // truncates to 0xD1 and gets the DRIVER_IRQL_NOT_LESS_OR_EQUAL text.
            return Known.TryGetValue(unchecked((uint)code.Value), out meaning)
                ? "Stop code " + hex + " means " + meaning
                : "Stop code " + hex + " is a Windows stop error. Windows stopped to protect your data. Keep the code for a technician.";
        }
    }
}
