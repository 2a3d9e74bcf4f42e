/*
 * Drives SHHIDChannel and Settings end to end. xUnit builds a new instance for each test, so init
 * runs before every one. Tests in one class run one after another, so two tests never write the
 * shared device memory at once.
 */
using System.Linq;

using _dravaTixUltimatePairTools;
using _dravaTixUltimatePairTools.Properties;
using Xunit;

/// <summary>
/// The jobs of SHHIDChannel and Settings, with the device behind the galriZaTools stand-in. One
/// class, so that the tests that share the device's memory run one after another.
/// </summary>
public class SHHIDChannelTests
{
    public SHHIDChannelTests()
    {
        SHHIDChannel.init();
    }

    [Fact]
    public void DataBlockWrittenIsReadBackAtItsOffset()
    {
        byte[] data = { 1, 2, 3, 4, 5 };
        // The checksum is crc16 over the same five bytes, and the read below repeats 5 and 100 so
        // it fetches the block just written.
        Assert.True(SHHIDChannel.Generate_CustomDataCmd1(1, 0, 5, (ushort)SHHIDChannel.crc16(data, 5), 5, 100, data, null, 0));
        byte[] reply = new byte[5];
        Assert.True(SHHIDChannel.Generate_CustomDataCmd(2, 0, 5, 5, 100, 0, reply));
        Assert.Equal(data, reply);
    }

    [Fact]
    public void DeviceIdWordsPassHaskeyAndEachChangedWordFails()
    {
        byte[] serial = { 1, 2, 3, 4, 5, 6 };
        uint[] words = new uint[3];
        SHHIDChannel.getdevid(words, serial);
        Assert.DoesNotContain(0u, words);
        // haskey answers 1 for the words getdevid derived, and 0 once the low bit of any one word
        // flips.
        Assert.Equal(1, SHHIDChannel.haskey(serial, words));
        for (int i = 0; i < 3; i++)
        {
            uint[] changed = (uint[])words.Clone();
            changed[i] ^= 1;
            Assert.Equal(0, SHHIDChannel.haskey(serial, changed));
        }
    }

    [Fact]
    public void DeviceIdHasTheTopBitAndTwo()
    {
        Assert.Equal(unchecked((int)0x80000002), SHHIDChannel.get_cy_device_id());
    }

    [Fact]
    public void LanguageSavedIsReadBackAfterReload()
    {
        // Adding one makes the new value differ from the stored one, and zeroing before Reload
        // means the assert passes only if the value came back from storage.
        uint language = Settings.Default.Language + 1;
        Settings.Default.Language = language;
        Settings.Default.Save();
        Settings.Default.Language = 0;
        Settings.Default.Reload();
        Assert.Equal(language, Settings.Default.Language);
    }

    [Fact]
    public void RejectedRepliesReturnFalse()
    {
        Assert.False(SHHIDChannel.Generate_CustomDataCmd(2, 0, 5, 5, 4094, 0, new byte[5]));
        byte[] data = { 1, 2, 3 };
        // Flipping the checksum's low bit makes the write refuse the data.
        Assert.False(SHHIDChannel.Generate_CustomDataCmd1(1, 0, 3, (ushort)(SHHIDChannel.crc16(data, 3) ^ 1), 3, 200, data, null, 0));
    }

    [Fact]
    public void ReplyLongerThanTheBufferIsCutToIt()
    {
        Assert.True(SHHIDChannel.Generate_CustomDataCmd(2, 0, 5, 5, 300, 0, new byte[3]));
    }

    [Fact]
    public void DataLongerThanAReportSendsTheFirst45Bytes()
    {
        byte[] data = Enumerable.Range(1, 50).Select(i => (byte)i).ToArray();
        // The checksum covers only the first 45 bytes. Reading 46 back shows the 46th byte stayed
        // zero.
        Assert.True(SHHIDChannel.Generate_CustomDataCmd1(1, 0, 50, (ushort)SHHIDChannel.crc16(data, 45), 50, 400, data, null, 0));
        byte[] reply = new byte[46];
        Assert.True(SHHIDChannel.Generate_CustomDataCmd(2, 0, 46, 46, 400, 0, reply));
        Assert.Equal(data.Take(45).Append((byte)0), reply);
    }
}
