/*
 * Checks that the device readers turn WMI data into the device facts, drive status and drive
 * inventory the app shows. Each test hands namespace text to Host inside a using block, so the
 * readers in that block see only that data. A later block with an empty root\cimv2 covers the
 * paths where Windows supplies nothing. The shared Laptop text is built once and reused, so
 * changing one of its rows can move results in all three tests.
 */
using System;
using System.Threading;
using Xunit;

namespace RenveZa.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Four namespaces are joined into one text. C: holds 5368709120 of 107374182400 bytes,
        /// which is 5 of 100 GiB, and D: holds 400 of 500 GB. E: has another drive type and no
        /// sizes. The partition rows tie letter C to disk 0 and D to disk 1, and one partition on
        /// disk 0 carries no letter.
        /// </summary>
        private static readonly string Laptop = Host.Space(@"root\cimv2",
            Host.Class("Win32_ComputerSystem", "Manufacturer:string,Model:string", "Manufacturer='Contoso' Model='Book 14'"),
            Host.Class("Win32_Processor", "Name:string", "Name='Quad 2.4 GHz'", "Name='Quad 2.4 GHz'"),
            Host.Class("Win32_PhysicalMemory", "Capacity:uint64", "Capacity='8589934592'", "Capacity='8589934592'"),
            Host.Class("Win32_Battery", "DesignCapacity:uint32,FullChargeCapacity:uint32", ""),
            Host.Class("Win32_LogicalDisk", "DeviceID:string,DriveType:uint32,FreeSpace:uint64,Size:uint64",
                "DeviceID='D:' DriveType='3' FreeSpace='400000000000' Size='500000000000'",
                "DeviceID='C:' DriveType='3' FreeSpace='5368709120' Size='107374182400'",
                "DeviceID='E:' DriveType='5'")) + Host.Space(@"root\wmi",
            Host.Class("BatteryStaticData", "Active:boolean,Tag:uint32,Capabilities:uint32,DesignedCapacity:uint32",
                "Active='true' Tag='1' Capabilities='2147483648' DesignedCapacity='50000'"),
            Host.Class("BatteryFullChargedCapacity", "Active:boolean,Tag:uint32,FullChargedCapacity:uint32", "Active='true' Tag='1' FullChargedCapacity='40000'"))
            + Host.Space(@"root\Microsoft\Windows\Storage",
            Host.Class("MSFT_PhysicalDisk", "DeviceId:string,MediaType:uint16,HealthStatus:uint16", "DeviceId='0' MediaType='4' HealthStatus='0'", "DeviceId='1' MediaType='3' HealthStatus='1'"),
            Host.Class("MSFT_Partition", "DriveLetter:char16,DiskNumber:uint32", "DiskNumber='0'", "DriveLetter='C' DiskNumber='0'", "DriveLetter='D' DiskNumber='1'"))
            + Host.Space(@"root\Microsoft\Windows\TaskScheduler",
            Host.Class("MSFT_ScheduledTask", "TaskPath:string,TaskName:string,State:uint32", @"TaskPath='\Microsoft\Windows\Defrag\' TaskName='ScheduledDefrag' State='3'"));

        [Fact]
        public void MyPcReadsTheHardwareAndBatteryFromWmi()
        {
            using (new Host().Wmi(Laptop))
            {
                DeviceFacts facts = DeviceFacts.Read(CancellationToken.None);
                Assert.Equal("Contoso", facts.Manufacturer);
                Assert.Equal("Book 14", facts.Model);
                // Two processor rows with the same name are folded into one line with a count,
                // hence the leading 2.
                Assert.Equal("2 × Quad 2.4 GHz", facts.Processor);
                // The root\wmi values give 40000 full-charge against 50000 designed capacity:
                // 40000 / 50000 = 80 percent.
                Assert.Equal(80, facts.CapacityPercent);
            }
        }

        [Fact]
        public void DriveHealthCountsTheReportedStatuses()
        {
            using (new Host().Wmi(Laptop))
            {
                // The two physical disks report status 0 and 1, counted as one healthy and one
                // warning. A single warning is enough for the warning heading.
                DriveStatusResult result = DriveStatus.Read();
                Assert.Equal("Windows reported a drive warning", result.Heading);
                Assert.StartsWith("2 physical drives reported. 1 healthy, 1 warning.", result.Detail);
            }
            // With only an empty root\cimv2, the status read returns a fixed message instead of
            // throwing.
            using (new Host().Wmi(Host.Space(@"root\cimv2")))
                Assert.Equal("Windows did not provide this check.", DriveStatus.Read().Detail);
        }

        [Fact]
        public void DrivesAndStorageListFixedDrivesTheirMediaAndTheSchedule()
        {
            using (var host = new Host().Wmi(Laptop))
            {
                // Only C and D come back, in letter order even though D is listed first; E is left
                // out.
                var volumes = DrivesInventory.ReadVolumes();
                Assert.Equal(new[] { "C", "D" }, volumes.ConvertAll(v => v.Letter));
                // C has 5 GiB free of 100, which is 5 percent and under the ten percent line, so
                // it is flagged.
                Assert.True(volumes[0].NeedsSpaceReview);
                var media = DrivesInventory.ReadMedia();
                // Media is matched through the partitions: letter C sits on disk number 0, whose
                // media type 4 is expected as SolidState, and D sits on disk 1 with type 3 as
                // HardDisk.
                Assert.Equal(DrivesInventory.SolidState, DrivesInventory.MediaFor("C", media, "?"));
                Assert.Equal(DrivesInventory.HardDisk, DrivesInventory.MediaFor("D", media, "?"));
                // The scheduled task is found but no maintenance record exists yet, so the text
                // says the date could not be read.
                Assert.Equal("Windows optimizes drives on a schedule. The last maintenance date could not be read.", DrivesInventory.ReadTask());
                // Two maintenance records a week apart are added to the Application channel.
                // Afterwards the text ends with the newer one's date, so the latest record wins.
                host.Channel("Application", Host.Event("Microsoft-Windows-Defrag", 258, new DateTimeOffset(2026, 3, 2, 12, 0, 0, TimeSpan.Zero), 1, "Application"),
                    Host.Event("Microsoft-Windows-Defrag", 258, new DateTimeOffset(2026, 3, 9, 12, 0, 0, TimeSpan.Zero), 2, "Application"));
                Assert.EndsWith("Last recorded maintenance: Mar 9, 2026.", DrivesInventory.ReadTask());
            }
            // ReadMedia throws when the storage namespace is absent, and NotChecked turns that
            // exception into the not-supported message.
            using (new Host().Wmi(Host.Space(@"root\cimv2")))
                Assert.Equal("Not checked: not supported by this Windows version",
                    DrivesInventory.NotChecked(Assert.ThrowsAny<Exception>(() => DrivesInventory.ReadMedia())));
        }
    }
}
