/*
 * Drives the JLUsb bridge against a plain folder that openDevice accepts as a device, then checks
 * the call results and the bytes left in the folder's jlusb.img. The handle from openDevice is
 * passed to every later call, and after closeDevice that same handle must be refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CefTools.Tests
{
    [Collection("app")]
    public class UsbTests
    {
        private readonly AppFixture app;

        public UsbTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void ADeviceIsOpenedWrittenReadNamedAndClosed()
        {
            string dev = Path.Combine(app.Dir, "usbdev");
            Directory.CreateDirectory(dev);
            // The write's cmd carries 3 at index 5, and the 512 data bytes are found at offset 3 *
            // 512 of jlusb.img, so that byte selects a 512-byte block. The read with 0x28 and 4
            // reaches a block never written and must return 0 as its first byte. i % 251 keeps
            // every value inside a byte.
            List<string> lines = app.Run(@"
var data = []; for (var i = 0; i < 512; i++) data.push(i % 251);
var cmd = [0x2A, 0, 0, 0, 0, 3];
var h = JLUsb.openDevice('" + dev + @"').data;
console.log('devices ' + JSON.stringify(JLUsb.listDevices()) + ' ' + (JLUsb.getCurrentPtr() == h));
console.log('write ' + JLUsb.writeData(h, cmd, data).code);
var r = JLUsb.readData(h, cmd, 512);
console.log('read ' + r.code + ' ' + (JSON.stringify(r.data) == JSON.stringify(data)) + ' ' + JLUsb.readData(h, [0x28, 0, 0, 0, 0, 4], 16).data[0]);
console.log('name ' + JLUsb.getDevName(h).data);
console.log('close ' + JSON.stringify(JLUsb.closeDevice(h).data) + ' ' + JLUsb.readData(h, cmd, 16).msg + ' ' + (JLUsb.closeDevice(h).msg == 'device is not open: ' + h));
console.log('done');");
            Assert.Contains("write 0", lines);
            Assert.Contains("read 0 true 0", lines);
            Assert.Contains("name usbdev", lines);
            // Closing returns data true; afterwards a read and a second close both report the
            // handle as not open.
            Assert.Contains(lines, l => l.StartsWith("close true device is not open: ") && l.EndsWith(" true"));
            Assert.Contains("devices [] true", lines);
            // Skip(3 * 512) drops blocks 0 to 2, so this also requires the image to end right
            // after the written block.
            Assert.Equal(Enumerable.Range(0, 512).Select(i => (byte)(i % 251)), File.ReadAllBytes(Path.Combine(dev, "jlusb.img")).Skip(3 * 512));
        }

        [Fact]
        public void IllegalCommandsSizesHandlesAndFoldersAreRefused()
        {
            string dev = Path.Combine(app.Dir, "usbdev2");
            Directory.CreateDirectory(dev);
            // Each call breaks one rule: a 16-byte cmd and an empty cmd are both refused, reads
            // and writes of fewer than 16 bytes are refused, the unopened handle 12345 is refused,
            // and opening a folder that does not exist fails.
            List<string> lines = app.Run(@"
var h = JLUsb.openDevice('" + dev + @"').data;
var long = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16], small = [1, 2, 3, 4, 5, 6, 7, 8];
console.log(JLUsb.readData(h, long, 16).msg);
console.log(JLUsb.writeData(h, [], long).msg);
console.log(JLUsb.readData(h, [1], 8).msg);
console.log(JLUsb.writeData(h, [1], small).msg);
console.log(JLUsb.getDevName(12345).msg + ' | ' + JLUsb.writeData(12345, [1], long).msg);
console.log(JLUsb.openDevice('" + dev + @"/none').msg);
JLUsb.closeDevice(h);
console.log('done');");
            Assert.Contains("cmd length is illegal: 16", lines);
            Assert.Contains("cmd length is illegal: 0", lines);
            Assert.Contains("readSize is less than 16,readSize: 8", lines);
            Assert.Contains("data size  less than 16  size: 8", lines);
            Assert.Contains("device is not open: 12345 | device is not open: 12345", lines);
            // Assert.Contains on the list matches whole lines, so the open failure message must be
            // exactly this text.
            Assert.Contains("open failed:", lines);
        }
    }
}
