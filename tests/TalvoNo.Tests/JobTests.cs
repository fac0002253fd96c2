/*
 * Starts TalvoNo's message server in-process and talks to it over named pipes as the GUI does,
 * checking the replies to scan, identify, SMART, device, volume and unknown-resource requests.
 * ServerFixture writes the simulated machine to the drive file before StartServer is called. Each
 * test's constructor writes the same machine again, because RuleTests replaces the drive file with
 * one-drive text and test parallelization is off. Request opens the reply pipe server before
 * sending, and Ask wraps a request with a fixed operationId that it checks in the reply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TalvoNo.Tests
{
    public class ServerFixture
    {
        public ServerFixture()
        {
            Drives.Use(JobTests.Machine);
            MessageHandler.StartServer(new EventLog("Application", ".", "TalvoNo"));
        }
    }

    /// <summary>
    /// xUnit creates one ServerFixture for the whole "server" collection, so StartServer runs once
    /// for all its tests, not once per test.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    // Each job as the Fenleno GUI asks for it: a request line on toTalvoNo, the reply on toFenlenoNativeLibrary.
    [Collection("server")]
    public class JobTests
    {
        /// <summary>
        /// Simulated machine in the drive-file format: one [section] per drive and key=value lines,
        /// where repeated keys (identify, smart, volume) give several values. The |-separated
        /// identify and smart lines are the rows the tests read back. For example, sata0's smart
        /// line yields id 231, name SSD Life Left, value 97, threshold 10, health OK, normalized 96
        /// and worst 95. nvme0 has 900000000000000 bytes and volume "/"; usb0 has a volume but no
        /// disk_size.
        /// </summary>
        public const string Machine = @"
[nvme0]
is_nvme=1
disk_number=0
device_path=\\?\nvme0
disk_size=900000000000000
volume=/
identify=0x04|Serial Number|N0
namespace=0x00|Namespace Size|42
smart=Percentage Used|2%
[sata0]
is_ata=1
disk_number=1
lifeRemainingId=231
identify=Word 10-19|Serial number|S0
smart=231|SSD Life Left|97|10|OK|96|95
[usb0]
is_scsi=1
is_usb=1
disk_number=2
parent=USB\VID_1058&PID_25A2\5758
media_type=hdd
boot_drive=1
write_caching=1
service=USBSTOR
device_path=\\?\usb0
volume=/
identify=Byte 8-15|Vendor Identification|FENLENO
smart=Temperature|33 C
[asmedia0]
is_asmedia_scsi_nvme=1
is_nvme=1
is_scsi=1
is_usb=1
[hub0]
is_usb_hub=1
[other0]
";

        /// <summary>
        /// Restores this machine before each test, since DeviceApiTests and ResourceTests point the
        /// drive file at a single [d] drive.
        /// </summary>
        public JobTests()
        {
            Drives.Use(Machine);
        }

        // The GUI's part of one exchange.
        private static JObject Request(string request)
        {
            // The reply pipe must exist before the request goes out, or TalvoNo's connection to
            // toFenlenoNativeLibrary would find no server. The asynchronous option lets
            // WaitForConnectionAsync run as overlapped I/O, so the 30-second wait below can give
            // up and fail the test with the request text.
            using (var replies = new NamedPipeServerStream("toFenlenoNativeLibrary", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                Send(request);
                Task connected = replies.WaitForConnectionAsync();
                Assert.True(connected.Wait(30000), "no reply to " + request);
                using (var reader = new StreamReader(replies))
                {
                    // Reads one line, so each reply must be a single JSON object ended by a
                    // newline.
                    return JObject.Parse(reader.ReadLine());
                }
            }
        }

        private static void Send(string line)
        {
            // Uses a fresh connection for each line. Disposing the writer flushes the line and
            // closes the pipe. The 10-second connect timeout covers TalvoNo reopening its pipe
            // after the previous message.
            using (var requests = new NamedPipeClientStream(".", "toTalvoNo", PipeDirection.Out))
            {
                requests.Connect(10000);
                using (var writer = new StreamWriter(requests))
                {
                    writer.WriteLine(line);
                }
            }
        }

        private static JToken Ask(string resourceId, string actionId, string args = "null")
        {
            // Builds, for example,
            // {"operationId":"7","resourceId":"usb0","actionId":"Smart","args":null}. args is
            // pasted in as raw text, so callers pass JSON such as {"mode":"scsi"}.
            JObject reply = Request($@"{{""operationId"":""7"",""resourceId"":""{resourceId}"",""actionId"":""{actionId}"",""args"":{args}}}");
            Assert.Equal("7", (string)reply["operationId"]);
            // For an unknown resource this is a JSON null token rather than a missing key. A
            // missing key would give a C# null, and reading its Type would throw.
            return reply["payload"];
        }

        private static string[] Strings(JToken token)
        {
            // Casts each element to string, so the token must be an array of scalars.
            return token.Select(t => (string)t).ToArray();
        }

        [Fact]
        public void ServerAnswersEachRequestOnTheReplyPipe()
        {
            // No reply comes to a line that is not a request; TalvoNo reads it on its next one-second tick.
            Send("not json");
            // Two seconds gives margin over the one-second tick, so the stray line is consumed
            // before the real requests go out.
            System.Threading.Thread.Sleep(2000);
            // Each reply echoes its own operationId, showing that the bad line left the server
            // answering later requests in turn.
            Assert.Equal("1", (string)Request(@"{""operationId"":""1"",""actionId"":""Scan""}")["operationId"]);
            Assert.Equal("2", (string)Request(@"{""operationId"":""2"",""actionId"":""Scan""}")["operationId"]);
        }

        [Fact]
        public void ScanReturnsEveryDriveWithItsActionsAndPayloads()
        {
            JObject scan = Request(@"{""operationId"":""3"",""actionId"":""Scan""}");
            // ToDictionary throws on a duplicate resourceId, so this also checks that ids are
            // unique.
            var resources = scan["resources"].ToDictionary(r => (string)r["resourceId"]);

            // Compared as a sequence, so the drives must come back in the order of Machine's
            // sections.
            Assert.Equal(new[] { "nvme0", "sata0", "usb0", "asmedia0", "hub0", "other0" }, resources.Keys);
            string[] Payloads(string id) => resources[id]["payloads"].Select(p => (string)p["payloadId"]).ToArray();
            string[] IdentifyModes(string id) => Strings(resources[id]["actions"].Single(a => (string)a["actionId"] == "Identify")["args"]["mode"]);

            Assert.Equal(new[] { "IdentifyNvmeControllerResult", "IdentifyNvmeNamespaceResult", "NvmeSmartResult", "VolumeArgs", "DeviceArgs" }, Payloads("nvme0"));
            // asmedia0 sets is_nvme among its flags and gets the same NVMe payload set, although
            // it has no identify or smart lines.
            Assert.Equal(Payloads("nvme0"), Payloads("asmedia0"));
            Assert.Equal(new[] { "IdentifySataResult", "AtaSmartResult", "VolumeArgs", "DeviceArgs" }, Payloads("sata0"));
            Assert.Equal(new[] { "InquiryScsiResult", "ScsiSmartResult", "VolumeArgs", "DeviceArgs" }, Payloads("usb0"));
            // A section with only is_usb_hub and a section with no keys both get no payloads.
            Assert.Empty(Payloads("hub0"));
            Assert.Empty(Payloads("other0"));

            Assert.Equal(new[] { "controller", "namespace" }, IdentifyModes("nvme0"));
            Assert.Equal(new[] { "controller", "namespace" }, IdentifyModes("asmedia0"));
            Assert.Equal(new[] { "sata" }, IdentifyModes("sata0"));
            Assert.Equal(new[] { "scsi" }, IdentifyModes("usb0"));
        }

        /// <summary>
        /// The drive file holds one identify line per drive, yet 54, 34, 195 or 13 rows are
        /// expected. So the row count does not come from the file, and only the first row is
        /// checked against it.
        /// </summary>
        [Theory]
        [InlineData("nvme0", "controller", "IdentifyNvmeControllerResult", 54, "Serial Number", "N0")]
        [InlineData("nvme0", "namespace", "IdentifyNvmeNamespaceResult", 34, "Namespace Size", "42")]
        [InlineData("sata0", "sata", "IdentifySataResult", 195, "Serial number", "S0")]
        [InlineData("usb0", "scsi", "InquiryScsiResult", 13, "Vendor Identification", "FENLENO")]
        public void IdentifyReturnsTheRowsOfTheMode(string resourceId, string mode, string payloadId, int rows, string description, string value)
        {
            JToken payload = Ask(resourceId, "Identify", $@"{{""mode"":""{mode}""}}");

            Assert.Equal(payloadId, (string)payload["payloadId"]);
            JToken fields = payload["args"]["fields"];
            Assert.Equal(rows, fields.Count());
            Assert.Equal(description, (string)fields[0]["description"]);
            Assert.Equal(value, (string)fields[0]["value"]);
        }

        [Fact]
        public void SmartReturnsTheAttributesOfEachInterface()
        {
            JToken nvme = Ask("nvme0", "Smart");
            Assert.Equal("NvmeSmartResult", (string)nvme["payloadId"]);
            Assert.Equal("2%", (string)nvme["args"]["attributes"].Single(a => (string)a["name"] == "Percentage Used")["value"]);

            JToken ata = Ask("sata0", "Smart");
            Assert.Equal("AtaSmartResult", (string)ata["payloadId"]);
            // lifeRemainingId is copied from the drive's key. The single smart line splits on |
            // into seven fields, and id, normalizedValue and worstValue are read as ints while
            // value and threshold are read as strings.
            Assert.Equal(231, (int)ata["args"]["lifeRemainingId"]);
            JToken life = ata["args"]["attributes"].Single();
            Assert.Equal(new object[] { 231, "SSD Life Left", "97", "10", "OK", 96, 95 },
                new object[] { (int)life["id"], (string)life["name"], (string)life["value"], (string)life["threshold"], (string)life["health"], (int)life["normalizedValue"], (int)life["worstValue"] });

            JToken scsi = Ask("usb0", "Smart");
            Assert.Equal("ScsiSmartResult", (string)scsi["payloadId"]);
            Assert.Equal("33 C", (string)scsi["args"]["attributes"].Single()["value"]);
        }

        [Fact]
        public void DeviceArgsDescribeTheDrive()
        {
            // usb0 has is_scsi and is_usb, so its interface is scsi and its USB data is filled in.
            JToken args = Ask("usb0", "DeviceArgs")["args"];

            Assert.Equal("scsi", (string)args["deviceInterface"]);
            Assert.Equal("hdd", (string)args["type"]);
            Assert.True((bool)args["isBootDrive"]);
            Assert.True((bool)args["isUsb"]);
            // VID_1058 and PID_25A2 are hex: 0x1058 = 4184 and 0x25A2 = 9634, which gives
            // vid4184pid9634.
            Assert.Equal("vid4184pid9634", (string)args["vidpid"]);
            Assert.True((bool)args["enableWriteCaching"]);
            Assert.Equal("USBSTOR", (string)args["controllerInfo"]["service"]);
        }

        [Fact]
        public void VolumesReturnTheMountPointAndTheUnallocatedSpace()
        {
            JToken volumes = Ask("nvme0", "Volumes")["args"]["volumes"];
            var root = new DriveInfo("/");

            // The sizes are decimal gigabytes (bytes / 1e9) of the real mount point "/" on this
            // machine, so the expectations read the same root. The second entry is the disk size
            // less the volume. For example, a 500000000000-byte root gives (900000000000000 -
            // 500000000000) / 1e9 = 899500 unallocated.
            Assert.Equal(2, volumes.Count());
            Assert.Equal("/", (string)volumes[0]["driveLetter"]);
            Assert.Equal(root.TotalSize / 1e9, (double)volumes[0]["capacity"], 6);
            // Used is checked to one decimal place only, since free space on "/" can change
            // between the server's read and this one.
            Assert.Equal((root.TotalSize - root.AvailableFreeSpace) / 1e9, (double)volumes[0]["used"], 1);
            Assert.Equal("Unallocated", (string)volumes[1]["name"]);
            Assert.Equal((900000000000000 - root.TotalSize) / 1e9, (double)volumes[1]["capacity"], 6);

            // usb0 reports no disk size.
            Assert.Equal("/", (string)Ask("usb0", "Volumes")["args"]["volumes"][0]["driveLetter"]);
        }

        [Fact]
        public void RequestForAnUnknownResourceGetsNoPayload()
        {
            // An unknown resource id still gets a reply echoing the operationId.
            Assert.Equal(JTokenType.Null, Ask("missing0", "Smart").Type);
        }
    }
}
