/*
 * Calls DeviceApi and the resource classes directly on a one-drive file, "[d]" plus the given key
 * lines, and checks how flags and identify rows decide the interface, driver, vidpid and supported
 * actions. DeviceData and Supported both rewrite the drive file before reading it, so each case
 * sees only its own drive. Erase keeps only the erase actions and sorts them by enum value, so
 * expected arrays follow the declaration order of Actions, not the order GetSupportedActions
 * returns them in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalvoNo.Resources;
using Xunit;

namespace TalvoNo.Tests
{
    public class DeviceApiTests
    {
        private static Dictionary<string, object> DeviceData(string drive)
        {
            // The section is named d, and the same id is passed to DeviceApi.
            Drives.Use("[d]\n" + drive);
            return DeviceApi.GetDeviceData("d");
        }

        /// <summary>
        /// The interface is the first flag present in the order ASMEDIA, NVME, SATA, SCSI, USB_HUB,
        /// and the other flags present become alternates in that order. For example, is_ata,
        /// is_scsi and is_usb_hub give SATA with alternates SCSI USB_HUB. is_asmedia_scsi_nvme
        /// itself never appears among the alternates.
        /// </summary>
        [Theory]
        [InlineData("is_asmedia_scsi_nvme is_nvme is_ata is_scsi is_usb_hub", "ASMEDIA", "NVME SATA SCSI USB_HUB")]
        [InlineData("is_nvme is_ata is_scsi is_usb_hub", "NVME", "SATA SCSI USB_HUB")]
        [InlineData("is_ata is_scsi is_usb_hub", "SATA", "SCSI USB_HUB")]
        [InlineData("is_scsi is_usb_hub", "SCSI", "USB_HUB")]
        [InlineData("is_usb_hub", "USB_HUB", "")]
        public void InterfaceFollowsPrecedenceAndTheOthersAreAlternates(string flags, string expected, string alternates)
        {
            // Turns "is_ata is_scsi" into the lines is_ata=1 and is_scsi=1.
            var data = DeviceData(String.Join("\n", flags.Split(' ').Select(flag => flag + "=1")));

            Assert.Equal(expected, data["interface"].ToString());
            // alternateInterfaces is stored as a List<DeviceApi.DeviceInterface>, and joining it
            // uses each enum name.
            Assert.Equal(alternates, String.Join(" ", (List<DeviceApi.DeviceInterface>)data["alternateInterfaces"]));
        }

        [Fact]
        public void DriveWithNoInterfaceFlagIsUnknownAndNotDescribed()
        {
            // is_usb and is_intel_rst set no interface flag. The result is an UNKNOWN interface,
            // no driver key at all, and false from both write-cache queries.
            var data = DeviceData("is_usb=1\nis_intel_rst=1");

            Assert.Equal("UNKNOWN", data["interface"].ToString());
            Assert.False(data.ContainsKey("driver"));
            Assert.False(DeviceApi.GetWriteCaching("d"));
            Assert.False(DeviceApi.GetWriteCacheBufferFlushingDisabled("d"));
        }

        /// <summary>
        /// Driver precedence runs INTEL_IRST over INTEL_RSTE over AMD_RAID, with INBOX when none is
        /// set. It is checked only on an NVMe drive.
        /// </summary>
        [Theory]
        [InlineData("is_intel_rst=1\nis_intel_rste=1\nis_amd_raid=1", "INTEL_IRST")]
        [InlineData("is_intel_rste=1\nis_amd_raid=1", "INTEL_RSTE")]
        [InlineData("is_amd_raid=1", "AMD_RAID")]
        [InlineData("", "INBOX")]
        public void DriverIsChosenFromTheFlags(string flags, string driver)
        {
            Assert.Equal(driver, DeviceData("is_nvme=1\n" + flags)["driver"].ToString());
        }

        /// <summary>
        /// vidpid is filled only when is_usb is set and the parent is a USB\VID_..&amp;PID_.. path.
        /// A PCI parent, or a USB parent without is_usb, gives an empty string rather than a
        /// missing key.
        /// </summary>
        [Theory]
        [InlineData("is_usb=1\nparent=USB\\VID_1058&PID_25A2\\5758", "vid4184pid9634")]
        [InlineData("is_usb=1\nparent=PCI\\VEN_8086&DEV_A352\\3", "")]
        [InlineData("parent=USB\\VID_1058&PID_25A2\\5758", "")]
        public void VidPidIsParsedFromTheParentOfAUsbDrive(string drive, string vidpid)
        {
            Assert.Equal(vidpid, DeviceData("is_scsi=1\n" + drive)["vidpid"]);
        }
    }

    public class ResourceTests
    {
        /// <summary>
        /// The seven erase actions that Erase filters on; all other supported actions are left out
        /// of the erase comparisons.
        /// </summary>
        private static readonly Actions[] EraseActions =
        {
            Actions.SECURE_ERASE, Actions.SANITIZE_CRYPTO_ERASE, Actions.SANITIZE_BLOCK_ERASE, Actions.SANITIZE_OVERWRITE_ERASE,
            Actions.PSID_REVERT, Actions.FORMAT_CRYPTO_ERASE, Actions.FORMAT_USER_ERASE
        };

        /// <summary>
        /// Builds the resource from the same id and the device data read for it, then returns its
        /// supported actions.
        /// </summary>
        private static List<Actions> Supported(string drive, Func<string, Dictionary<string, object>, Resource> create)
        {
            Drives.Use("[d]\n" + drive);
            return create("d", DeviceApi.GetDeviceData("d")).GetSupportedActions();
        }

        /// <summary>
        /// Each helper adds its interface flag first, so callers list only the extra keys.
        /// </summary>
        private static List<Actions> Nvme(string drive)
        {
            return Supported("is_nvme=1\n" + drive, (id, data) => new NvmeResource(id, data));
        }

        private static List<Actions> Sata(string drive)
        {
            return Supported("is_ata=1\n" + drive, (id, data) => new SataResource(id, data));
        }

        private static List<Actions> Scsi(string drive)
        {
            return Supported("is_scsi=1\n" + drive, (id, data) => new ScsiResource(id, data));
        }

        private static Actions[] Erase(List<Actions> actions)
        {
            return actions.Intersect(EraseActions).OrderBy(a => a).ToArray();
        }

        /// <summary>
        /// All five NVMe erase flags, used as a base to show another key removing them.
        /// </summary>
        private const string AllNvmeErase = "cryptographic_erase_supported=1\nformat_user_erase_supported=1\n" +
            "sanitize_overwrite_supported=1\nsanitize_block_erase_supported=1\nsanitize_crypto_erase_supported=1\n";

        [Fact]
        public void NvmeTcgGivesPsidRevertInsteadOfTheEraseOptionsButNotOnNevoX()
        {
            const string tcg = "tcgEnabledOrLocked=1\npsidRevertableOre=1\n" + AllNvmeErase;

            // With tcgEnabledOrLocked and psidRevertableOre set, PSID_REVERT replaces every one of
            // the five erase options. Adding is_nevox leaves none.
            Assert.Equal(new[] { Actions.PSID_REVERT }, Erase(Nvme(tcg)));
            Assert.Empty(Erase(Nvme(tcg + "is_nevox=1")));
        }

        [Fact]
        public void NvmeFormatCryptoEraseComesBeforeFormatUserEraseAndNeitherWhenFrozen()
        {
            // When both format flags are set, only format crypto erase is offered. frozen alone
            // keeps it, but frozen together with ata_security_supported removes both format
            // options.
            Assert.Equal(new[] { Actions.FORMAT_CRYPTO_ERASE }, Erase(Nvme("cryptographic_erase_supported=1\nformat_user_erase_supported=1")));
            Assert.Equal(new[] { Actions.FORMAT_USER_ERASE }, Erase(Nvme("format_user_erase_supported=1")));
            Assert.Equal(new[] { Actions.FORMAT_CRYPTO_ERASE }, Erase(Nvme("cryptographic_erase_supported=1\nfrozen=1")));
            Assert.Empty(Erase(Nvme("cryptographic_erase_supported=1\nformat_user_erase_supported=1\nata_security_supported=1\nfrozen=1")));
        }

        [Fact]
        public void NvmeSanitizeModesFollowTheEraseOptionsButNotOnNevoX()
        {
            const string sanitize = "sanitize_overwrite_supported=1\nsanitize_block_erase_supported=1\nsanitize_crypto_erase_supported=1\n";

            // Each sanitize flag gives its own sanitize action, and is_nevox removes all three.
            Assert.Equal(new[] { Actions.SANITIZE_CRYPTO_ERASE, Actions.SANITIZE_BLOCK_ERASE, Actions.SANITIZE_OVERWRITE_ERASE }, Erase(Nvme(sanitize)));
            Assert.Empty(Erase(Nvme(sanitize + "is_nevox=1")));
        }

        [Fact]
        public void NvmeOnIrstOrAmdRaidOffersNoEraseAndOnAmdRaidNoVolumesNorCapacity()
        {
            List<Actions> irst = Nvme(AllNvmeErase + "is_intel_rst=1");
            List<Actions> amdRaid = Nvme(AllNvmeErase + "is_amd_raid=1");

            // Either RAID driver removes every erase action. AMD RAID also drops VOLUMES and
            // CAPACITY but keeps SMART, while IRST keeps VOLUMES and CAPACITY.
            Assert.Empty(Erase(irst));
            Assert.Contains(Actions.VOLUMES, irst);
            Assert.Contains(Actions.CAPACITY, irst);
            Assert.Empty(Erase(amdRaid));
            Assert.DoesNotContain(Actions.VOLUMES, amdRaid);
            Assert.DoesNotContain(Actions.CAPACITY, amdRaid);
            Assert.Contains(Actions.SMART, amdRaid);
        }

        [Fact]
        public void SataIdentifyRowsTurnOnSecureEraseSelfTestAndPowerManagement()
        {
            // SATA rows are matched by their description and true or false value. The first column
            // holds only the labels a, b and c.
            const string rows = "identify=a|Security enabled|{0}\nidentify=b|SMART self test supported|{0}\n" +
                "identify=c|Advanced Power Management feature set supported|{0}";
            var wanted = new[] { Actions.SECURE_ERASE, Actions.SELFTEST, Actions.ADVANCED_POWER_MANAGEMENT };

            // Sorting by enum value makes the check independent of the order the actions are added
            // in.
            Assert.Equal(wanted, Sata(String.Format(rows, "true")).Intersect(wanted).OrderBy(a => a).ToArray());
            Assert.Empty(Sata(String.Format(rows, "false")).Intersect(wanted));
        }

        [Fact]
        public void SataDataLogSanitizeFlagsCountUnlessLockedAndTheLockGivesSecureErase()
        {
            const string sanitize = "overwrite_supported=1\nblock_erase_supported=1\ncrypto_scramble_supported=1\n";
            const string locked = "ata_security_supported=1\nenabled=1\nlocked=1\n";

            // The three data-log flags give the three sanitize actions. With
            // ata_security_supported, enabled and locked also set, only SECURE_ERASE remains, and
            // adding frozen removes that too.
            Assert.Equal(new[] { Actions.SANITIZE_CRYPTO_ERASE, Actions.SANITIZE_BLOCK_ERASE, Actions.SANITIZE_OVERWRITE_ERASE }, Erase(Sata(sanitize)));
            Assert.Equal(new[] { Actions.SECURE_ERASE }, Erase(Sata(sanitize + locked)));
            Assert.Empty(Erase(Sata(sanitize + locked + "frozen=1")));
        }

        [Fact]
        public void SataWriteZerosOnlyOnAnUnlockedDriveThatIsNoSsd()
        {
            var writeZeros = new[] { Actions.QUICK_WRITE_ZEROS, Actions.FULL_WRITE_ZEROS };

            // Write-zeros needs media_type hdd: ssd gives none, and locked=1 removes it even on
            // hdd. Intersect keeps the order of the returned list, so QUICK_WRITE_ZEROS must come
            // before FULL_WRITE_ZEROS there.
            Assert.Equal(writeZeros, Sata("media_type=hdd").Intersect(writeZeros).ToArray());
            Assert.Empty(Sata("media_type=ssd").Intersect(writeZeros));
            Assert.Empty(Sata("media_type=hdd\nlocked=1").Intersect(writeZeros));
        }

        [Fact]
        public void UsbGivesRemovalPolicyOtherwiseWriteCaching()
        {
            // For both SATA and SCSI resources, is_usb swaps WRITE_CACHING for REMOVAL_POLICY.
            foreach (Func<string, List<Actions>> resource in new Func<string, List<Actions>>[] { Sata, Scsi })
            {
                List<Actions> usb = resource("is_usb=1");
                List<Actions> internalDrive = resource("");

                Assert.Contains(Actions.REMOVAL_POLICY, usb);
                Assert.DoesNotContain(Actions.WRITE_CACHING, usb);
                Assert.Contains(Actions.WRITE_CACHING, internalDrive);
                Assert.DoesNotContain(Actions.REMOVAL_POLICY, internalDrive);
            }
        }

        [Fact]
        public void ScsiInquiryRowsTurnOnTheSanitizeModes()
        {
            const string rows = "identify=a|Crypto Erase Sanitize Supported|{0}\nidentify=b|Block Erase Sanitize Supported|{0}\n" +
                "identify=c|Overwrite Sanitize Supported|{0}";

            // SCSI inquiry rows with these three descriptions each turn on one sanitize mode when
            // their value is true.
            Assert.Equal(new[] { Actions.SANITIZE_CRYPTO_ERASE, Actions.SANITIZE_BLOCK_ERASE, Actions.SANITIZE_OVERWRITE_ERASE }, Erase(Scsi(String.Format(rows, "true"))));
            Assert.Empty(Erase(Scsi(String.Format(rows, "false"))));
        }
    }
}
